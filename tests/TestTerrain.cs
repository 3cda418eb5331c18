using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Xunit;

namespace BrisaFen.Rendering.Nature.Tests {

  /// <summary>
  /// A 16 x 16 m stand-in terrain at (10, 5, 20), 10 m high, with 1 m detail texels and heights that
  /// rise by 0.02 a sample along x. Layer 0 has two colours; layer 1 is instanced and has one.
  /// </summary>
  static class TestTerrain {

    public const float Density = 0.5f;
    public static readonly Vector3 Position = new Vector3(10, 5, 20);

    public static Terrain Create() {
      var data = new UnityEngine.TerrainData { size = new Vector3(16, 10, 16), heightmapResolution = 17 };
      var heights = new float[17, 17];
      for (int y = 0; y < 17; y++) for (int x = 0; x < 17; x++) heights[y, x] = x * 0.02f;
      data.SetHeights(0, 0, heights);
      data.SetDetailResolution(16, 8);
      var color = new Color(0.2f, 0.5f, 0.1f);
      data.detailPrototypes = new[] { new DetailPrototype(), new DetailPrototype { useInstancing = true, dryColor = color, healthyColor = color } };
      Paint(data, 0, 0, 0, 12, 12, (x, y) => (x * 3 + y) % 5);
      Paint(data, 1, 4, 2, 12, 8, (x, y) => 2);
      var terrain = new Terrain { terrainData = data, detailObjectDensity = Density };
      terrain.transform.position = Position;
      return terrain;
    }

    public static TerrainData CreateData(Terrain terrain, bool enableThreads = false) {
      return new TerrainData(new UnityTerrainData(terrain), new TerrainDataStreamer(), default, enableThreads);
    }

    public static void Paint(UnityEngine.TerrainData data, int layer, int x, int y, int width, int height, Func<int, int, int> density) {
      var details = new int[height, width];
      for (int j = 0; j < height; j++) for (int i = 0; i < width; i++) details[j, i] = density(x + i, y + j);
      data.SetDetailLayer(x, y, layer, details);
    }

    /// <summary>
    /// The sum of round(d x density) over the texels of a rect in whole metres.
    /// </summary>
    public static int ExpectedCount(Terrain terrain, TerrainRect r, int layer) {
      int[,] details = terrain.terrainData.GetDetailLayer((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height, layer);
      int count = 0;
      foreach (int d in details) count += (int)Math.Round(d * terrain.detailObjectDensity);
      return count;
    }

    /// <summary>
    /// The world height of the terrain at a local x: samples are 16/17 m apart.
    /// </summary>
    public static float SurfaceHeight(float localX) {
      return Position.y + localX / (16f / 17f) * 0.02f * 10f;
    }

    public static void UpdateUntilBuilt(Grid grid) {
      var watch = Stopwatch.StartNew();
      do {
        grid.Update();
        Thread.Sleep(1);
        Assert.True(watch.Elapsed.TotalSeconds < 20, "the grid did not finish building");
      } while (grid.IsBuilding);
    }

    /// <summary>
    /// The layer a renderer would draw: a waiting replacement, else the layer.
    /// </summary>
    public static DetailLayer Shown(Cell cell, int layer) {
      DetailLayer detailLayer = cell.DetailLayers?[layer];
      return detailLayer?.Replacement ?? detailLayer;
    }

  }

}
