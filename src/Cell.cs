/*
 * Represents one rectangular slice of terrain together with a DetailLayer slot per terrain
 * detailmap, and keeps world-space bounds derived from those layers' instances. Every read or
 * write of the layer array happens inside a Lock on DetailLayersLock, tagged with a LockIDs value
 * whose NameLookup entry names the calling method. Dispose releases every layer and its
 * Replacement and then nulls the array, while Clear only empties the slots so the cell can be
 * reused. Distances to the camera are cached lazily, with float.MaxValue marking an entry that has
 * to be recomputed after ClearCachedDistances.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

using BrisaFen.Rendering.Nature.Profiling;
using BrisaFen.Threading;

using Vector3 = UnityEngine.Vector3;

namespace BrisaFen.Rendering.Nature {

  /// <summary>
  /// Defines a rectangular slice of terrain data and the associated DetailLayer data, which will be rendered on the gpu.
  /// </summary>
  public class Cell {

    /// <summary>
    /// Terrain-local; RecalculateBounds adds TerrainData.Position to turn it into world space.
    /// </summary>
    public readonly TerrainRect LocalBounds;
    /// <summary>
    /// Passed by reference, together with a LockIDs value, to each Lock taken on DetailLayersLock.
    /// </summary>
    public int DetailLayersLockOwner;
    public readonly int X;
    public readonly int Z;
    public readonly TerrainData TerrainData;

    bool _isDisposed;
    float _cachedDistanceToCenter;

    #region Properties

    public bool IsDisposed { get => _isDisposed; }
    public bool IsBuilding { get; internal set; }
    public Bounds WorldBounds { get; private set; }
    public float WorldBoundsExtends { get; private set; }
    internal DetailLayer[] DetailLayers { get; private set; }

    #endregion

    #region Fields

    public readonly object DetailLayersLock = new object();
    /// <summary>
    /// Squared distances indexed by the x and z given to GetCachedDistanceSqr; indices outside 0..3
    /// throw IndexOutOfRangeException.
    /// </summary>
    float[,] _cachedDistances = new float[4, 4];

    #endregion

    public Cell(TerrainData terrainData, TerrainRect bounds, int x, int z) {

      X = x;
      Z = z;
      TerrainData = terrainData;
      LocalBounds = bounds;
      // DetailLayers is still null at this point, so the world bounds come from LocalBounds alone.
      RecalculateBounds();
      // One slot per detailmap, all starting null and filled as layers are built.
      DetailLayers = new DetailLayer[terrainData.Detailmaps.Length];

    }

    public override int GetHashCode() {

      // The multiplication wraps on overflow in the default unchecked context, and since * binds
      // tighter than ^, each step is (hash * 7302013) ^ coordinate; the result depends only on X
      // and Z.
      int hash = 1430287;
      hash = hash * 7302013 ^ X.GetHashCode();
      hash = hash * 7302013 ^ Z.GetHashCode();
      return hash;

    }

    /// <summary>
    /// The old array is not disposed here; the caller must release its layers first.
    /// </summary>
    internal void SetDetailLayers(DetailLayer[] layers) {
      using (new Lock(DetailLayersLock, ref DetailLayersLockOwner, Cell.LockIDs.SetDetailLayers, Cell.LockIDs.NameLookup)) {
        DetailLayers = layers;
      }
    }

    internal void ClearCachedDistances() {
      for (int i = 0; i < _cachedDistances.GetLength(0); i++) {
        for (int j = 0; j < _cachedDistances.GetLength(1); j++) _cachedDistances[i, j] = float.MaxValue;
      }
      _cachedDistanceToCenter = float.MaxValue;
    }

    internal float GetCachedDistance(Vector3 cameraPosition, Vector3 terrainPosition) {
      // Computed on the first call after a clear and returned unchanged afterwards, whatever
      // camera position is passed, until ClearCachedDistances runs again.
      if (_cachedDistanceToCenter == float.MaxValue) _cachedDistanceToCenter = Vector3.Distance(WorldBounds.center, cameraPosition);
      return _cachedDistanceToCenter;
    }

    internal float GetCachedDistanceSqr(int x, int z, Bounds worldBounds, Vector3 cameraPosition, Vector3 terrainPosition) {
      if (_cachedDistances[x, z] == float.MaxValue) _cachedDistances[x, z] = (cameraPosition - worldBounds.center).sqrMagnitude;
      return _cachedDistances[x, z];
    }

    internal void Dispose() {

      // The flag is set before the lock is taken, so a concurrent Clear that checks it afterwards
      // returns early.
      if (_isDisposed) return;
      _isDisposed = true;

      using (new Lock(DetailLayersLock, ref DetailLayersLockOwner, Cell.LockIDs.Dispose, Cell.LockIDs.NameLookup)) {
        for (int i = 0; i < DetailLayers.Length; i++) {
          ProfilerSampleScope.Begin("Dispose Detail Layer");
          if (DetailLayers[i] != null) {
            // The pending Replacement is released before the layer that owns it.
            DetailLayers[i].Replacement?.Dispose();
            DetailLayers[i].Dispose();
          }
          ProfilerSampleScope.End();
        }
        DetailLayers = null;
      }

      IsBuilding = false;

    }

    /// <summary>
    /// Clears a cell, BUT does not set the bounds to zero (We might reuse the cell) ...
    /// </summary>
    internal void Clear() {

      // Also keeps Clear from indexing the array Dispose has set to null.
      if (_isDisposed) return;

      using (new Lock(DetailLayersLock, ref DetailLayersLockOwner, Cell.LockIDs.Clear, Cell.LockIDs.NameLookup)) {
        // Unlike Dispose, the array keeps its length and only its slots are nulled.
        for (int i = 0; i < DetailLayers.Length; i++) {
          if (DetailLayers[i] != null) {
            DetailLayers[i].Replacement?.Dispose();
            DetailLayers[i].Dispose();
            DetailLayers[i] = null;
          }
        }
        IsBuilding = false;
      }

    }

    public void Move(Vector3 offset, bool clearCache) {

      using (new Lock(DetailLayersLock, ref DetailLayersLockOwner, Cell.LockIDs.Move, Cell.LockIDs.NameLookup)) {

        // The bounds are shifted rather than recomputed, matching the offset applied to each layer
        // below.
        WorldBounds = new Bounds(WorldBounds.center + offset, WorldBounds.size);

        if (DetailLayers != null) {
          // Just move the renderers inside Cell, thats all we need to do ...
          for (int i = 0; i < DetailLayers.Length; i++) {
            if (DetailLayers[i] != null) DetailLayers[i].Move(offset, clearCache);
          }
        }

      }

    }

    public void RecalculateBounds() {

      Bounds worldBounds = LocalBounds;
      worldBounds.center += TerrainData.Position;
      using (new Lock(DetailLayersLock, ref DetailLayersLockOwner, Cell.LockIDs.RecalculateBounds, Cell.LockIDs.NameLookup)) {
        if (DetailLayers != null) {
          // The flag means "a layer has been taken already"; for example, if layer 0 is empty and
          // layers 1 and 2 have instances, the bounds become layer 1's and then encapsulate layer
          // 2's, so LocalBounds survives only when no layer has instances.
          bool first = false;
          for (int i = 0; i < DetailLayers.Length; i++) {
            if (DetailLayers[i] != null && DetailLayers[i].InstanceCount > 0) {
              // When a Replacement is set, its bounds are used instead of the current layer's.
              Bounds instanceBounds = (DetailLayers[i].Replacement ?? DetailLayers[i]).WorldBounds;
              if (!first) {
                worldBounds = instanceBounds;
                first = true;
              } else worldBounds.Encapsulate(instanceBounds);
            }
          }
        }
        WorldBounds = worldBounds;
        // The length of the extents, which is half the box diagonal: extents (3, 4, 0) give 5.
        WorldBoundsExtends = worldBounds.extents.magnitude;
      }
    }

    /// <summary>
    /// Each id names one call site that takes DetailLayersLock, and NameLookup maps it to a
    /// "Class.Method" string passed along with it.
    /// </summary>
    internal class LockIDs {
      public const int SetDetailLayers = 1;
      public const int Dispose = 2;
      public const int Clear = 3;
      public const int Move = 4;
      public const int RecalculateBounds = 5;
      public const int ReplaceDetailLayer = 6;
      public const int BuildDetailLayer = 7;
      public const int ValidateDetailLayers = 8;
      public const int ReplaceDetailLayersInRenderers = 9;
      public const int CellLodChanged = 10;
      public static readonly Dictionary<int, string> NameLookup = new Dictionary<int, string>
      {
          {SetDetailLayers, "Cell.SetDetailLayers"},
          {Dispose, "Cell.Dispose"},
          {Clear, "Cell.Clear"},
          {Move, "Cell.Move"},
          {RecalculateBounds, "Cell.RecalculateBounds"},
          {ReplaceDetailLayer, "BuildTask.ReplaceDetailLayer"},
          {BuildDetailLayer, "BuildTask.BuildDetailLayer"},
          {ValidateDetailLayers, "BuildTask.ValidateDetailLayers"},
          {ReplaceDetailLayersInRenderers, "DetailRenderer.ReplaceDetailLayersInRenderers"},
          {CellLodChanged, "DetailRenderer.CellLodChanged"},
      };
}}}
