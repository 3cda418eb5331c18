using System;
using System.Threading;
using UnityEngine;
using BrisaFen.Rendering.Nature;
using BrisaFen.Rendering.Nature.Streaming;

using TerrainData = BrisaFen.Rendering.Nature.TerrainData;

namespace BrisaFen.Rendering.Nature.Example {

  /// <summary>
  /// Does the engine's part: makes a terrain, a camera and a grid over them, calls Update once a
  /// frame, reports an edit, moves the camera, and prints what the built layers hold.
  /// </summary>
  static class Program {

    static void Main() {

      // A 64 x 64 m terrain that rises to 10 m along x, with 1 m detail texels.
      var data = new UnityEngine.TerrainData { size = new UnityEngine.Vector3(64, 20, 64), heightmapResolution = 65 };
      var heights = new float[65, 65];
      for (int y = 0; y < 65; y++) for (int x = 0; x < 65; x++) heights[y, x] = x / 64f * 0.5f;
      data.SetHeights(0, 0, heights);
      data.SetDetailResolution(64, 8);
      data.detailPrototypes = new[] {
        new DetailPrototype(),
        new DetailPrototype { useInstancing = true, minHeight = 0.3f, maxHeight = 0.6f }
      };
      Paint(data, 0, 4, 4, 24, 24, 4);
      Paint(data, 1, 40, 36, 16, 20, 2);

      var terrain = new Terrain { terrainData = data, detailObjectDensity = 0.5f };
      terrain.transform.position = new UnityEngine.Vector3(100, 0, 200);
      var camera = new Camera();
      camera.transform.position = new UnityEngine.Vector3(108, 12, 208);
      var cameras = new CameraCollection();
      cameras.Add(camera);

      var terrainData = new TerrainData(new UnityTerrainData(terrain), new TerrainDataStreamer(), default, true);
      var grid = new Grid(terrainData, cameras, 4,
        new BuildSettings { Compress = true, CompressionRange = 128 },
        new StreamSettings { Stream = true, StreamOutDistance = 60 });

      int frames = UpdateUntilBuilt(grid);
      Console.WriteLine($"Built in {frames} frames; streaming out beyond 60 m of the camera at {camera.transform.position}:");
      int[,,] before = Print(grid, null);

      Console.WriteLine();
      Console.WriteLine("Painted layer 1 at texels (4,4) to (8,8):");
      Paint(data, 1, 4, 4, 4, 4, 6);
      grid.Refresh(TerrainData.RefreshFlags.Detailmap, new TerrainRect(4, 4, 4, 4));
      UpdateUntilBuilt(grid);
      before = Print(grid, before);

      Console.WriteLine();
      camera.transform.position = new UnityEngine.Vector3(190, 12, 250);
      Console.WriteLine($"Moved the camera to {camera.transform.position}:");
      UpdateUntilBuilt(grid);
      Print(grid, before);

      grid.Dispose();

    }

    static void Paint(UnityEngine.TerrainData data, int layer, int x, int y, int width, int height, int density) {
      var details = new int[height, width];
      for (int j = 0; j < height; j++) for (int i = 0; i < width; i++) details[j, i] = density;
      data.SetDetailLayer(x, y, layer, details);
    }

    static int UpdateUntilBuilt(Grid grid) {
      int frames = 0;
      do {
        grid.Update();
        Thread.Sleep(1);
        frames++;
      } while (grid.IsBuilding);
      return frames;
    }

    /// <summary>
    /// Prints each cell's instance counts, as a renderer would see them, and its world bounds; with
    /// the counts of an earlier print, only the cells that changed.
    /// </summary>
    static int[,,] Print(Grid grid, int[,,] before) {
      int layerCount = grid.TerrainData.Detailmaps.Length;
      var counts = new int[4, 4, layerCount];
      foreach (Cell cell in grid.Cells) {
        string text = "";
        bool changed = before == null;
        lock (cell.DetailLayersLock) {
          for (int i = 0; i < layerCount; i++) {
            DetailLayer layer = cell.DetailLayers[i];
            DetailLayer shown = layer?.Replacement ?? layer;
            counts[cell.X, cell.Z, i] = shown?.InstanceCount ?? 0;
            changed |= before != null && before[cell.X, cell.Z, i] != counts[cell.X, cell.Z, i];
            text += $" layer {i}: {counts[cell.X, cell.Z, i],4}{(shown != null && shown.IsCompressed ? " compressed" : "")}";
          }
        }
        if (changed) Console.WriteLine($"  cell ({cell.X},{cell.Z}){text}  bounds min {cell.WorldBounds.min} max {cell.WorldBounds.max}");
      }
      return counts;
    }

  }

}
