/*
 * Tests Detailmap's indexer, CopyFrom, Clear, CopyTo and Compare. The map is indexed [x, y], while
 * a terrain source array arrives as [y, x].
 */
using Xunit;

namespace BrisaFen.Rendering.Nature.Tests {

  public class DetailmapTests {

    [Fact]
    public void CopyFromTheTerrainsLayoutLandsAtXY() {
      // The terrain hands out [y, x]: 2 rows, 3 columns.
      var source = new int[,] { { 1, 2, 3 }, { 4, 5, 6 } };
      using var map = new Detailmap(8);
      // The source rect (0, 0, 3, 2) is placed with its corner at (5, 6) in the 8 x 8 map, so
      // source[1, 2] = 6 must read back as map[7, 7].
      map.CopyFrom(source, 0, 0, 3, 2, 5, 6, 8, 8, true);

      for (int y = 0; y < 2; y++) for (int x = 0; x < 3; x++) Assert.Equal(source[y, x], map[5 + x, 6 + y]);
      Assert.Equal(0, map[4, 6]);
      Assert.Equal(0, map[5, 5]);
    }

    [Fact]
    public void ClearZeroesTheRectAndNothingBesideIt() {
      using var map = new Detailmap(6);
      for (int x = 0; x < 6; x++) for (int y = 0; y < 6; y++) map[x, y] = 1;
      // The rect is x, y, width, height: (1, 2, 3, 2) covers x 1..3 and y 2..3.
      map.Clear(new DetailmapRect(1, 2, 3, 2));

      for (int x = 0; x < 6; x++) {
        for (int y = 0; y < 6; y++) {
          bool inside = x >= 1 && x < 4 && y >= 2 && y < 4;
          Assert.Equal(inside ? 0 : 1, map[x, y]);
        }
      }
    }

    [Fact]
    public void CompareFindsAChangeOnlyInItsLine() {
      using var map = new Detailmap(6);
      using var copy = new Detailmap(6);
      map[4, 2] = 7;
      map.CopyTo(copy);
      Assert.Equal(0, map.Compare(copy));
      Assert.Equal(7, copy[4, 2]);

      copy[4, 5] = 3;
      Assert.NotEqual(0, map.Compare(copy));
      // Given an x as well, Compare checks only that x: the edit at [4, 5] shows for 4 but not for
      // 3 or 5.
      Assert.NotEqual(0, map.Compare(copy, 4));
      Assert.Equal(0, map.Compare(copy, 3));
      Assert.Equal(0, map.Compare(copy, 5));
    }

  }

}
