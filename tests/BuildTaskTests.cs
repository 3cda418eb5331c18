/*
 * Exercises BuildTask end to end on a test terrain: each test makes a Grid, runs a task for one
 * cell and checks the instances, colours, compression, replacements and bounds that come out. Run
 * plays both sides of the build. A worker thread requests data and builds, while the test thread
 * pumps the terrain streamer until the worker ends. Other tests cover merging tasks with Combine
 * and clipping padded rects at the terrain's edge.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

using BrisaFen.Rendering.Nature.Streaming;

namespace BrisaFen.Rendering.Nature.Tests {

  public class BuildTaskTests {

    readonly Terrain _terrain = TestTerrain.Create();

    Grid CreateGrid(BuildSettings buildSettings, StreamSettings streamSettings, CameraCollection cameras = null) {
      return new Grid(TestTerrain.CreateData(_terrain), cameras ?? new CameraCollection(), 2, buildSettings, streamSettings);
    }

    static BuildTask NewTask(Grid grid, Cell cell, bool[] dirtyLayers) {
      return new BuildTask(grid, grid.TerrainData, grid.CellStreamer, cell, dirtyLayers, grid.BuildSettings, grid.StreamSettings);
    }

    /// <summary>
    /// RequestData on a worker thread while this thread answers its requests, then Build.
    /// </summary>
    static int Run(BuildTask task, CancellationToken cancellationToken = default) {
      // Stays int.MinValue if the build callback never runs.
      int result = int.MinValue;
      // Build is only reached through the callback that RequestData gets, after the data it asked
      // for has arrived.
      Task worker = Task.Run(() => task.RequestData((t, token) => result = t.Build(token), cancellationToken));
      // The requests are answered only by Streamer.Update on this thread, so without this loop the
      // worker would wait forever; Sleep(1) keeps the loop from spinning.
      while (!worker.IsCompleted) {
        task.TerrainData.Streamer.Update();
        Thread.Sleep(1);
      }
      // Rethrows any exception from the worker so the test fails on it.
      worker.Wait();
      return result;
    }

    [Fact]
    public void ABuiltCellHoldsItsInstancesOnTheTerrainWithTheirColours() {
      using Grid grid = CreateGrid(new BuildSettings(), new StreamSettings());
      Cell cell = grid.Cells[1, 0];

      // With no dirty-layer array every layer is built, and the test expects Build to return 2;
      // with one dirty layer, as below, it expects 1.
      Assert.Equal(2, Run(NewTask(grid, cell, null)));

      DetailLayer layer = cell.DetailLayers[0];
      Assert.Equal(TestTerrain.ExpectedCount(_terrain, cell.LocalBounds, 0), layer.InstanceCount);
      Assert.True(layer.InstanceCount > 0);
      Assert.Equal(layer.InstanceCount, layer.Instances.Count);
      Assert.Equal(layer.InstanceCount, layer.Colors.Count);
      var color = layer.Detail.GetProperty<DetailColor>();
      for (int i = 0; i < layer.InstanceCount; i++) {
        // Column 3 holds the translation, and the Vector4 to Vector3 conversion drops w.
        Vector3 position = layer.Instances[i].GetColumn(3);
        Assert.InRange(position.x, 18f, 26f);
        Assert.InRange(position.z, 20f, 28f);
        Assert.Equal(TestTerrain.SurfaceHeight(position.x - 10), position.y, 3);
        Vector4 c = layer.Colors[i];
        // With the default prototype colours, red runs from 0.26 (healthy) to 0.8 (dry) and green
        // from 0.74 (dry) to 0.98 (healthy), which is why the two bounds swap between these lines.
        Assert.InRange(c.x, color.HealthyColor.r, color.DryColor.r);
        Assert.InRange(c.y, color.DryColor.g, color.HealthyColor.g);
      }
      // No two instances share a position.
      Assert.Equal(layer.InstanceCount, layer.Instances.Select(m => m.GetColumn(3)).Distinct().Count());
      Assert.Equal(TestTerrain.ExpectedCount(_terrain, cell.LocalBounds, 1), cell.DetailLayers[1].InstanceCount);
      // The second layer has instances but is expected to carry no colours.
      Assert.Empty(cell.DetailLayers[1].Colors);
      Assert.True(cell.WorldBounds.min.x >= 18 && cell.WorldBounds.max.z <= 28);

      // The same terrain gives the same details.
      Assert.Equal(1, Run(NewTask(grid, cell, new[] { true, false })));
      // A rebuild of a built cell lands in Replacement, not in the live layer, and must match the
      // first build exactly.
      Assert.Equal(layer.Instances, cell.DetailLayers[0].Replacement.Instances);
    }

    [Fact]
    public void AnInstancedLayerIsCompressedWhenCompressIsSet() {
      using Grid grid = CreateGrid(new BuildSettings { Compress = true, CompressionRange = 64 }, new StreamSettings());
      Cell cell = grid.Cells[0, 0];

      Run(NewTask(grid, cell, null));

      // Compress acts only on the second layer here; the first stays uncompressed.
      Assert.False(cell.DetailLayers[0].IsCompressed);
      DetailLayer layer = cell.DetailLayers[1];
      Assert.True(layer.IsCompressed);
      Assert.Empty(layer.Instances);
      Assert.Equal(TestTerrain.ExpectedCount(_terrain, cell.LocalBounds, 1), layer.CompressedInstances.Count);
      Assert.True(layer.WorldBounds.min.x >= 14 && layer.WorldBounds.max.x <= 18);
      Assert.True(layer.WorldBounds.min.z >= 22 && layer.WorldBounds.max.z <= 28);
      foreach (CompressedMatrix matrix in layer.CompressedInstances) {
        // X is a 16-bit value spread over [-CompressionRange, CompressionRange], 128 units in all;
        // for example X = 32768 gives about 0.001. The decoded 4..8 sits 10 units below the 14..18
        // world bounds asserted above.
        float localX = matrix.X / 65535f * 128f - 64f;
        Assert.InRange(localX, 4f, 8f);
        Assert.InRange(matrix.Width, 1f, 2f);
      }
    }

    [Fact]
    public void DirtyLayersCancellationAndDistanceDecideWhatIsBuilt() {
      var camera = new Camera();
      camera.transform.position = new Vector3(500, 0, 500);
      var cameras = new CameraCollection();
      cameras.Add(camera);
      var streamSettings = new StreamSettings();
      using Grid grid = CreateGrid(new BuildSettings(), streamSettings, cameras);
      Cell cell = grid.Cells[0, 0];
      Run(NewTask(grid, cell, null));
      DetailLayer first = cell.DetailLayers[0], second = cell.DetailLayers[1];

      // Only the second layer is flagged, so only it gets a Replacement.
      Assert.Equal(1, Run(NewTask(grid, cell, new[] { false, true })));
      Assert.Null(first.Replacement);
      Assert.NotNull(second.Replacement);

      var cancellation = new CancellationTokenSource();
      cancellation.Cancel();
      DetailLayer replacement = second.Replacement;
      // A token cancelled before the run makes Build return -1, and the Replacement already there
      // is kept as it was.
      Assert.Equal(-1, Run(NewTask(grid, cell, null), cancellation.Token));
      Assert.Null(first.Replacement);
      Assert.Same(replacement, second.Replacement);

      // The camera at (500, 0, 500) is far beyond 100 units of cell [0, 0], so streaming makes the
      // build return -1.
      streamSettings.Stream = true;
      streamSettings.StreamOutDistance = 100;
      Assert.Equal(-1, Run(NewTask(grid, cell, null)));
      Assert.Null(first.Replacement);
    }

    [Fact]
    public void CombineKeepsAFullRebuildAndMergesPartialOnes() {
      using Grid grid = CreateGrid(new BuildSettings(), new StreamSettings());
      Cell cell = grid.Cells[0, 0];

      // A null DirtyLayers, a full rebuild, wins in either order; two partial tasks merge layer by
      // layer, so {true, false} and {false, true} give {true, true}.
      Assert.Null(NewTask(grid, cell, null).Combine(NewTask(grid, cell, new[] { true, false })).DirtyLayers);
      Assert.Null(NewTask(grid, cell, new[] { true, false }).Combine(NewTask(grid, cell, null)).DirtyLayers);
      Assert.Equal(new[] { true, true }, NewTask(grid, cell, new[] { true, false }).Combine(NewTask(grid, cell, new[] { false, true })).DirtyLayers);
    }

    [Fact]
    public void PaddedRectsAtTheTerrainsEdgeAreCutNotMoved() {
      TerrainData terrainData = TestTerrain.CreateData(_terrain);
      var origin = new TerrainRect(0, 0, 8, 8);

      // A rect at the origin can't pad below 0, so each padded rect keeps 0 as its start instead
      // of shifting up; with padding 1 the detail and alpha rects end at 9, not 10.
      BuildTask.GetTerrainDataRects(terrainData, origin, out _, out _, out HeightmapRect heights, out _);
      Assert.Equal((0, 0, 11, 11), (heights.X, heights.Y, heights.XMax, heights.YMax));
      var details = new DetailmapRect(origin, terrainData, DetailmapRect.RoundingMethod.Cover, 1);
      Assert.Equal((0, 0, 9, 9), (details.X, details.Y, details.XMax, details.YMax));
      var alphas = new AlphamapRect(origin, terrainData, AlphamapRect.RoundingMethod.Cover, 1);
      Assert.Equal((0, 0, 9, 9), (alphas.X, alphas.Y, alphas.XMax, alphas.YMax));
    }

  }

}
