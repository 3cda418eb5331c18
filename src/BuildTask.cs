using System;
using System.Threading;
using Unity.Collections;
using UnityEngine;

using BrisaFen.Memory;
using BrisaFen.Rendering.Nature.Profiling;
using BrisaFen.Rendering.Nature.Streaming;
using BrisaFen.Rendering.Nature.Spawning;
using BrisaFen.Threading;

using Matrix4x4 = UnityEngine.Matrix4x4;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;

namespace BrisaFen.Rendering.Nature {
  /// <summary>
  /// Builds one cell's detail layers off the main thread. RequestData loads the terrain data, then
  /// Build places, colours or compresses instances and swaps each finished layer into the cell
  /// under the cell's lock.
  /// </summary>
  public class BuildTask : IDisposable {

    public readonly BuildSettings BuildSettings;
    public readonly StreamSettings StreamSettings;
    public readonly Grid Owner;
    public readonly TerrainData TerrainData;
    public readonly CellStreamer CellStreamer;
    public readonly Cell Cell;
    public readonly TerrainRect CellLocalBounds;
    /// <summary>
    /// Null means every layer is dirty. Otherwise the array is indexed by layer and only the layers
    /// marked true get rebuilt.
    /// </summary>
    public bool[] DirtyLayers;

    public BuildTask(
      Grid owner,
      TerrainData terrainData,
      CellStreamer cellStreamer,
      Cell cell,
      bool[] dirtyLayers,
      BuildSettings buildSettings,
      StreamSettings streamSettings) {

      CellStreamer = cellStreamer;
      Owner = owner;
      TerrainData = terrainData;
      Cell = cell;
      CellLocalBounds = cell.LocalBounds;
      DirtyLayers = dirtyLayers;
      BuildSettings = buildSettings;
      StreamSettings = streamSettings;

    }

    /// <summary>
    /// Combines the dirty layers of another build task into this one and returns this.
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public BuildTask Combine(BuildTask other) {

      // A null array on either side means "rebuild all". It has to win over any partial set, so
      // the merged task keeps DirtyLayers null.
      if (other.DirtyLayers == null) {
        DirtyLayers = null;
      } else if (DirtyLayers != null) {
        for (int i = 0; i < other.DirtyLayers.Length; i++) {
          if (other.DirtyLayers[i]) DirtyLayers[i] = true;
        }
      }
      return this;

    }
    
    /// <summary>
    /// The detailmap rect is rounded out to cover the bounds, and the terrain rect is taken back
    /// from it. The heightmap and alphamap rects therefore line up with whole detailmap samples.
    /// The heightmap gets a margin of 2 samples.
    /// </summary>
    public static void GetTerrainDataRects(TerrainData terrainData, in TerrainRect bounds, out TerrainRect terrainRect, out DetailmapRect detailmapRect, out HeightmapRect heightmapRect, out AlphamapRect alphamapRect) {

      detailmapRect = new DetailmapRect(
        bounds,
        terrainData,
        DetailmapRect.RoundingMethod.Cover, 0);
      terrainRect = detailmapRect.ToTerrainRect(terrainData);
      heightmapRect = new HeightmapRect(
        terrainRect,
        terrainData,
        HeightmapRect.RoundingMethod.Cover, 2);
      alphamapRect = new AlphamapRect(
       terrainRect,
       terrainData,
       AlphamapRect.RoundingMethod.Cover, 0);

    }

    public void RequestData(Action<BuildTask, CancellationToken> callback, CancellationToken cancellationToken) {

      TerrainRect terrainRect;
      DetailmapRect detailmapRect;
      HeightmapRect heightmapRect;
      AlphamapRect alphamapRect;
      GetTerrainDataRects(TerrainData, Cell.LocalBounds,
        out terrainRect,
        out detailmapRect,
        out heightmapRect,
        out alphamapRect);
      
      // Every request below is keyed by this hash, so requests from the same cell share one key.
      int cellHash = Cell.GetHashCode();

      // Prepare flags for detailmaps. Since we can't do any non-Unity-Thread work in this thread, we have to wait for it ...
      bool receivedHeightmap = false;
      bool receivedAlphamaps = false;
      bool receivedDetailmaps = false;

      // We need to request the supported layers first ...
      TerrainData.RequestSupportedLayers(cellHash, detailmapRect, (supportedLayers) => {

        // We're on the main-thread again.

        // Heightmap ...
        TerrainData.RequestHeightmap(cellHash, heightmapRect, (result) => receivedHeightmap = true);

        // Alphamaps are not requested yet ...
        receivedAlphamaps = true;

        // Detailmaps ... we request only for supported layers. Other layers will be skipped completely ...
        if (supportedLayers.Length == 0) {
          receivedDetailmaps = true;
        } else {
          int receivedDetailLayers = 0;
          for (int i = 0; i < supportedLayers.Length; i++) {
            TerrainData.RequestDetailmap(supportedLayers[i], cellHash, detailmapRect, (result) => {
              // Each detailmap callback bumps a shared counter. The flag is only set after every
              // supported layer has answered. For example, with 3 layers it is set on the third
              // callback.
              if (++receivedDetailLayers >= supportedLayers.Length) {
                receivedDetailmaps = true;
              }
            });
          }
        }

      });

      // Wait for data to load ...
      int timeout = 1000;
      // The wait polls every 2 ms and gives up after about 500 polls, roughly one second. It only
      // moves forward if the main thread runs the callbacks.
      while (!(receivedDetailmaps && receivedHeightmap) || !receivedAlphamaps) {
        timeout -= 2;
        if (timeout <= 0) throw new TimeoutException("Loading terrain data took too long. This can happen in the editor if the scene/game view is not updated.");
        Thread.Sleep(2);
      }

      // The callback runs on this worker thread, not on the main thread.
      callback.Invoke(this, cancellationToken);

    }
    
    public void Dispose() { }

    public int Build(
      CancellationToken cancellationToken) {

      // -1 means nothing was built: the task was cancelled, something is gone or disposed, or the
      // cell is out of range.
      if (cancellationToken.IsCancellationRequested) return -1;
      if (Cell == null || TerrainData == null || Owner == null) return -1;
      if (Cell.IsDisposed || Owner.IsDisposed || TerrainData.IsDisposed) return -1;

      if (StreamSettings.Stream) {
        double distance = CellStreamer.GetDistanceToCamera(Cell.X, Cell.Z, true);
        // The distance is compared against the squared stream-out distance, so GetDistanceToCamera
        // is expected to return a squared value here. For example, with a stream-out distance of
        // 100, any cell beyond 10000 is skipped.
        if (distance > StreamSettings.StreamOutDistance * StreamSettings.StreamOutDistance) {
          return -1;
        }
      }

      try {

        // One could think that the terraindata and/or the detailmaps could be out-dated, 
        // or not yet created since this all really happens in a different thread. 
        // Under no circumstances though can this ever happen - always holds true: 
        // TerrainData.Detailmaps.Length == Cell.DetailLayerCount (Because new Detailmaps
        // resizes the DetailLayers array in Cell - see ValidateDetailLayersArray)
        ValidateDetailLayers(Cell, TerrainData.Detailmaps);

        // The result is the number of layers swapped in, or -1 if the build was cancelled.
        return Build(cancellationToken, Cell, DirtyLayers, TerrainData.Density);

      } catch (NullReferenceException) {
        // A null reference while the data is torn down is treated the same as cancellation.
        return -1;
      }

    }

    /// <summary>
    /// Validate that the detail layer count in cell and terrain data is actually the same. If not, clear the
    /// cell layers and build new ones in BuildDetailLayer.
    /// </summary>
    /// <param name="cell"></param>
    /// <param name="detailmaps"></param>
    void ValidateDetailLayers(Cell cell, Detailmap[] detailmaps) {

      // DetailLayers can be null, if the cell has been disposed and the building process has been canceled
      using (new Lock(cell.DetailLayersLock, ref cell.DetailLayersLockOwner, Cell.LockIDs.ValidateDetailLayers, Cell.LockIDs.NameLookup)) {
        // If the layer count changed, every old layer and its pending replacement is disposed, and
        // the cell gets a fresh empty array of the new size. BuildDetailLayer then fills it in.
        if (cell.DetailLayers.Length != detailmaps.Length) {
          foreach (DetailLayer detailLayer in cell.DetailLayers) {
            if (detailLayer == null) continue;
            if (detailLayer.Replacement != null) detailLayer.Replacement.Dispose();
            detailLayer.Dispose();
          }
          cell.SetDetailLayers(new DetailLayer[detailmaps.Length]);
        }
      }

    }

    /// <summary>
    /// Builds the dirty layers of a cell, or all layers if no dirty layers are given.
    /// </summary>
    /// <returns></returns>
    int Build(
      CancellationToken cancellationToken,
      Cell cell,
      bool[] dirtyLayers,
      float density) {

      int replaced = 0;
      int layer = 0;

      // This loops over the terrain's current layer count. ValidateDetailLayers has just matched
      // the cell's array to that count.
      while (layer < TerrainData.Detailmaps.Length) {

        // 1. Check if the task is cancelled
        if (cancellationToken.IsCancellationRequested) return -1;

        // 2. Check if the layer is dirty ...
        if (dirtyLayers != null) {
          // This indexes dirtyLayers by terrain layer, so the array must be at least as long as
          // Detailmaps.
          if (dirtyLayers[layer] == false) {
            layer++;
            continue;
          }
        }

        // 3. Build the detail layer
        ProfilerSampleScope.Begin("Build Detail Layer");

        // BuildDetailLayer can actually return null, if the layer index is no longer valid for any reason ...
        DetailLayer detailLayer = BuildDetailLayer(cell, layer);
        if (detailLayer != null) {
          
          //  4. Replace the detail-layer in cell ... 
          if (ReplaceDetailLayer(cell, layer, detailLayer, cancellationToken)) {
            replaced++;
          } else {
            // A layer that was refused, because of cancellation or a disposed cell, is never
            // stored anywhere. It has to be disposed here or it leaks.
            detailLayer.Dispose();
          }

        }

        ProfilerSampleScope.End();
        layer++;

      }

      // Cancellation is checked again after the loop, so a cancelled build never reaches
      // RecalculateBounds.
      if (cancellationToken.IsCancellationRequested) return -1;

      // The bounds only change when a layer was swapped in.
      if (replaced > 0) cell.RecalculateBounds();
      return replaced;

    }


    DetailLayer BuildDetailLayer(Cell cell, int layer) {

      //////////////////////////////////////
      // Local variables and data set-up
      //////////////////////////////////////
      TerrainDetail terrainDetail;
      DetailLayer detailLayer;
      ISpawner spawner;
      SpawnResult spawnResult;

      // Check rebuild/replace
      using (new Lock(cell.DetailLayersLock, ref cell.DetailLayersLockOwner, Cell.LockIDs.BuildDetailLayer, Cell.LockIDs.NameLookup)) {
        // The lock is released again before spawning. The index is checked once more under the
        // lock in ReplaceDetailLayer.
        if (cell.DetailLayers == null || layer >= cell.DetailLayers.Length) return null;
      }

      // We're reading data, but don't have to lock, as there are never more than one task running at the same layer index of the same cell ...
      terrainDetail = TerrainData.DetailPrototypes[layer];

      //////////////////////////////////////
      // CPU work (in thread)
      //////////////////////////////////////

      // Create the detail layer object
      detailLayer = DetailLayerPool.Global.Create(
        terrainDetail, cell, terrainDetail.SupportsIndirectInstancing && BuildSettings.Compress);

      // Create the spawner
      spawner = detailLayer.Detail.Spawner ?? new Spawner(detailLayer.Detail);

      // Create the spawn result
      spawnResult = new SpawnResult();

      try {

        // Spawn
        spawnResult.Bounds = cell.LocalBounds;
        spawnResult.Count = 0;
        // The buffer is sized by the spawner's capacity for this rect. Spawn writes at most that
        // many matrices and reports the real number in Count.
        spawnResult.Instances = MemoryPool.Shared.AllocNative<Matrix4x4>(spawner.GetCapacity(TerrainData, CellLocalBounds));

        spawner.Spawn(TerrainData, CellLocalBounds, ref spawnResult);
        // Apply instances to detail layer 
        if (spawnResult.Count > 0) AddInstancesToLayer(spawnResult, detailLayer);

      } catch (TerrainDataDisposedException) {
        // We were building a detail-layer, when the data was disposed ... this will be remedied by the next task for this cell
        detailLayer?.Dispose();
        detailLayer = null;
        // A disposed-data error is rethrown as a TimeoutException, after the half-built layer has
        // been disposed.
        throw new TimeoutException("Building the detail layer took too long and the terrain data is out of date. This can happen when editing the terrain multiple times without waiting for the terrain to refresh.");
      } finally {

        // The instance buffer is always freed here. AddInstancesToLayer must therefore have copied
        // what it needs before returning.
        if (spawnResult.Instances.IsCreated) MemoryPool.Shared.Free(ref spawnResult.Instances);

      }

      return detailLayer;

    }

    void AddInstancesToLayer(in SpawnResult result, DetailLayer detailLayer) {

      int instanceCount = result.Count;
      NativeArray<Matrix4x4> instances = result.Instances;
      Bounds bounds = result.Bounds;
      // The spawn bounds are local to the terrain, so they are shifted by the terrain position to
      // get world bounds.
      bounds.center += TerrainData.Position;
      Matrix4x4 worldMatrixTranslate = Matrix4x4.Translate(TerrainData.Position);

      // Transform local positions into world terrain space
      if (!detailLayer.IsCompressed) {
        // Uncompressed instances are moved into world space in place. Compressed ones stay local,
        // and the translation is handed to AddInstances instead.
        for (int i = 0; i < instanceCount; i++) instances[i] = worldMatrixTranslate * instances[i];
      }

      ProfilerSampleScope.Begin("Add Instances");
      NativeArray<Vector4> colors = default;

      // Colorize instances
      if (detailLayer.RequiresCpuColor) {
        colors = MemoryPool.Shared.AllocNative<Vector4>(instanceCount);
        DetailColor detailColor = detailLayer.Detail.GetProperty<DetailColor>();
        DetailNoiseSpread noiseSpread = detailLayer.Detail.GetProperty<DetailNoiseSpread>();
        for (int i = 0; i < instanceCount; i++) {
          // Column 3 of each matrix is its translation, so the colour is sampled at the instance
          // position. For uncompressed layers that is the world position, otherwise the local one.
          colors[i] = CalculateColor(instances[i].GetColumn(3), detailColor, noiseSpread);
        }
      }

      // Add instances to detail layer
      if (detailLayer.IsCompressed) {

        NativeArray<CompressedMatrix> compressedTransforms = MemoryPool.Shared.AllocNative<CompressedMatrix>(instanceCount);

        // Compress the matrices against the zero position ...
        CompressedMatrix.Compress(instances, compressedTransforms, instanceCount, Vector3.zero, BuildSettings.CompressionRange);
        detailLayer.AddInstances(compressedTransforms, instances, colors, instanceCount, worldMatrixTranslate);
        MemoryPool.Shared.Free(ref compressedTransforms);

      } else {
        detailLayer.AddInstances(instances, colors, instanceCount, worldMatrixTranslate);

      }

      detailLayer.RecalculateBounds(bounds);
      if (colors.IsCreated) MemoryPool.Shared.Free(ref colors);
      ProfilerSampleScope.End();

    }

    /// <summary>
    /// Actually does two things: it ensures that a cell is replaced atomically and that the base DetailLayers
    /// array is updated as well. This single method also checks for cancellation ...
    /// </summary>
    /// <param name="cell"></param>
    /// <param name="layer"></param>
    /// <param name="detailLayer"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    bool ReplaceDetailLayer(
      Cell cell, 
      int layer, 
      DetailLayer detailLayer,
      CancellationToken cancellationToken) {

      // This is the only method that modifies the cell.DetailLayers base structure ...
      using (new Lock(cell.DetailLayersLock, ref cell.DetailLayersLockOwner, Cell.LockIDs.ReplaceDetailLayer, Cell.LockIDs.NameLookup)) {

        // At this point it is important to check for cancellation, especially if we where really reading/writing
        // to/from the main thread. As usual we shouldn't really lock anything, but you never know how fast
        // draw calls of renderers might be compared to thread execution ...
        if (cancellationToken.IsCancellationRequested) return false;

        // And of course it is important to nevet replace cells that are already released, since we don't want to
        // operate on null pointers or alike ... lockin the cell is what matters. You have to lock the cell externally
        // to access the detail.DetailLayers field, since it is publicly accessible ...
        if (cell.IsDisposed) return false;
        if (layer >= cell.DetailLayers.Length) return false; // This check is a bit expensive, but it actually happened XD ...

        // Lock the data so the renderers have to wait until the replacement happens ...
        detailLayer.LockData();
        // If a layer is already present, Replace takes the new one in. Otherwise the new layer
        // fills the empty slot directly. The LockData call comes before the slot changes, so
        // renderers never see a half-swapped layer.
        if (cell.DetailLayers[layer] != null) cell.DetailLayers[layer].Replace(detailLayer);
        else cell.DetailLayers[layer] = detailLayer;

        return true;

      }

    }

    Vector4 CalculateColor(Vector3 position, DetailColor detailColor, DetailNoiseSpread noiseSpread) {
      // Perlin noise returns roughly 0 to 1 and is used to blend between the dry and healthy
      // colours. NoiseSpread scales the x and z coordinates, so a smaller value gives larger
      // patches.
      return Color.Lerp(detailColor.DryColor, detailColor.HealthyColor,
        Mathf.PerlinNoise(position.x * noiseSpread.NoiseSpread, position.z * noiseSpread.NoiseSpread));

    }

  }

}
