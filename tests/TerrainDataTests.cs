/*
 * Tests TerrainData's cache of terrain heights, detail layers and alphamaps. Requests are answered
 * only when the streamer updates, and Refresh reloads just the reported rect while keeping the
 * previous detail maps. Settings, prototype, alphamap or resolution changes set the rebuild flags,
 * and the modification history names the layer an edit changed. Heights and detail maps are read
 * [x, y], but alphamaps keep the terrain's [y, x, layer] order.
 */
using System;
using Xunit;

namespace BrisaFen.Rendering.Nature.Tests {

  public class TerrainDataTests {

    /// <summary>
    /// Matches the 16 x 16 detail resolution that TestTerrain.Create sets, so this rect covers
    /// every texel.
    /// </summary>
    static readonly TerrainRect WholeTerrain = new TerrainRect(0, 0, 16, 16);

    [Fact]
    public void RequestsAnsweredByUpdateLandInTheCacheThenCallBack() {
      var terrain = TestTerrain.Create();
      var heights = new float[17, 17];
      // Each height is x + 20y thousandths, so swapped indices show: heights[3, 4] is 0.064 while
      // heights[4, 3] is 0.083.
      for (int y = 0; y < 17; y++) for (int x = 0; x < 17; x++) heights[y, x] = (x + 20 * y) / 1000f;
      terrain.terrainData.SetHeights(0, 0, heights);
      var terrainData = TestTerrain.CreateData(terrain);

      float[,] heightResult = null;
      int[,] detailResult = null;
      terrainData.RequestHeightmap(1, new HeightmapRect(2, 3, 4, 5), result => heightResult = result);
      terrainData.RequestDetailmap(0, 1, new DetailmapRect(1, 2, 3, 4), result => detailResult = result);
      // Neither callback has run and the cache is still zero until Streamer.Update processes the
      // requests.
      Assert.Null(heightResult);
      Assert.Equal(0, terrainData.Heights[3, 4]);

      terrainData.Streamer.Update();

      // The height result is [y, x], with 5 rows and 4 columns. The cache below is read [x, y]
      // over x 2..5 and y 3..7, and x 6, just outside, stays 0.
      Assert.Equal(new[] { 5, 4 }, new[] { heightResult.GetLength(0), heightResult.GetLength(1) });
      Assert.NotNull(detailResult);
      for (int x = 2; x < 6; x++) for (int y = 3; y < 8; y++) Assert.Equal(heights[y, x], terrainData.Heights[x, y]);
      Assert.Equal(0, terrainData.Heights[6, 3]);
      // The detail rect (1, 2, 3, 4) fills x 1..3 and y 2..5 with the painted (x * 3 + y) % 5, and
      // x 4 beside it stays 0.
      for (int x = 1; x < 4; x++) for (int y = 2; y < 6; y++) Assert.Equal((x * 3 + y) % 5, terrainData.Detailmaps[0][x, y]);
      Assert.Equal(0, terrainData.Detailmaps[0][4, 2]);
    }

    [Fact]
    public void RefreshKeepsThePreviousMapsAndReloadsOnlyThePaintedRect() {
      var terrain = TestTerrain.Create();
      var terrainData = TestTerrain.CreateData(terrain);
      // A first whole-terrain detail refresh loads the maps without requiring a rebuild.
      terrainData.Refresh(TerrainData.RefreshFlags.Detailmap, WholeTerrain);
      Assert.False(terrainData.RequiresRebuild);

      // Painted inside (2, 2, 3, 3) and, unreported, at (10, 10).
      TestTerrain.Paint(terrain.terrainData, 0, 2, 2, 3, 3, (x, y) => 9);
      TestTerrain.Paint(terrain.terrainData, 0, 10, 10, 1, 1, (x, y) => 9);
      // Only the reported rect is reloaded. Texel (3, 3) reads 9 and the previous map keeps (9 +
      // 3) % 5 = 2. The unreported paint at (10, 10) still reads the old 40 % 5 = 0, and layer 1
      // keeps its 2.
      terrainData.Refresh(TerrainData.RefreshFlags.Detailmap, new TerrainRect(2, 2, 3, 3));

      Assert.Equal(9, terrainData.Detailmaps[0][3, 3]);
      Assert.Equal((3 * 3 + 3) % 5, terrainData.PreviousDetailmaps[0][3, 3]);
      Assert.Equal((10 * 3 + 10) % 5, terrainData.Detailmaps[0][10, 10]);
      Assert.Equal(2, terrainData.Detailmaps[1][4, 2]);

      terrain.detailObjectDensity = 1;
      // With a default rect, the Settings flag picks up the new density of 1 and, like Prototypes,
      // marks a rebuild and a prototype change.
      terrainData.Refresh(TerrainData.RefreshFlags.Settings | TerrainData.RefreshFlags.Prototypes, default);
      Assert.True(terrainData.RequiresRebuild);
      Assert.True(terrainData.PrototypesChanged);
      Assert.Equal(1, terrainData.Density);

      terrain.terrainData.SetDetailResolution(32, 8);
      // After the resize, the maps report resolution 32 and the old painted values are gone.
      terrainData.Refresh(TerrainData.RefreshFlags.All, WholeTerrain);
      Assert.True(terrainData.RequiresRebuild);
      Assert.True(terrainData.PrototypesChanged);
      Assert.Equal(32, terrainData.Detailmaps[0].Resolution);
      Assert.Equal(0, terrainData.Detailmaps[0][3, 3]);
    }

    [Fact]
    public void AnAlphamapEditIsReloadedOnRefresh() {
      var terrain = TestTerrain.Create();
      var terrainData = TestTerrain.CreateData(terrain);
      // Refreshing an unchanged alphamap rect does not require a rebuild, but refreshing it after
      // an edit does.
      terrainData.Refresh(TerrainData.RefreshFlags.Alphamaps, new TerrainRect(4, 5, 3, 2));
      Assert.False(terrainData.RequiresRebuild);

      var alphamap = new float[2, 3, 1];
      alphamap[0, 2, 0] = 0.75f;
      terrain.terrainData.SetAlphamaps(4, 5, alphamap);
      terrainData.Refresh(TerrainData.RefreshFlags.Alphamaps, new TerrainRect(4, 5, 3, 2));

      Assert.True(terrainData.RequiresRebuild);
      // SetAlphamaps writes [y, x, layer] from corner (4, 5), so alphamap[0, 2, 0] lands at x 6, y
      // 5, and the cache reads it back in that order.
      Assert.Equal(0.75f, terrainData.Alphamaps[5, 6, 0]);
      Assert.Equal(0, terrainData.Alphamaps[6, 5, 0]);
    }

    [Fact]
    public void TheModificationHistoryNamesTheLayerThatAnEditChanged() {
      var terrain = TestTerrain.Create();
      var terrainData = TestTerrain.CreateData(terrain, true);
      terrainData.Refresh(TerrainData.RefreshFlags.Detailmap, WholeTerrain);

      var rect = new TerrainRect(6, 12, 2, 2);
      TestTerrain.Paint(terrain.terrainData, 1, 6, 12, 2, 2, (x, y) => 4);
      terrainData.Refresh(TerrainData.RefreshFlags.Detailmap, rect);

      // One flag per layer: the edited rect reports only layer 1, and (0, 0, 4, 4), away from the
      // edit, reports none.
      Assert.Equal(new[] { false, true }, terrainData.Modifications.GetChangedDetailLayers(rect));
      Assert.Equal(new[] { false, false }, terrainData.Modifications.GetChangedDetailLayers(new TerrainRect(0, 0, 4, 4)));
    }

    [Fact]
    public void ASecondDisposeThrows() {
      var terrainData = TestTerrain.CreateData(TestTerrain.Create());
      terrainData.Dispose();
      // Dispose releases the cached arrays, leaving Heights null, and a second call throws
      // ObjectDisposedException.
      Assert.Null(terrainData.Heights);
      Assert.Throws<ObjectDisposedException>(() => terrainData.Dispose());
    }

  }

}
