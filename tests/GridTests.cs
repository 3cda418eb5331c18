/*
 * Builds a Grid of cells over the test terrain, with one registered camera, and checks the result.
 * Every cell is built, and a Refresh rebuilds only the cells and layers that its rect and flags
 * touch. Streaming clears cells out of range and rebuilds them when the camera returns, and a
 * moved cell shifts its bounds and instances. The camera collection drops destroyed cameras. Each
 * build is driven by calling Update until IsBuilding is false, and an edited layer is checked
 * through its Replacement.
 */
using UnityEngine;
using Xunit;

using BrisaFen.Rendering.Nature.Streaming;

namespace BrisaFen.Rendering.Nature.Tests {

  public class GridTests {

    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own terrain, camera
    /// and collection.
    /// </summary>
    readonly Terrain _terrain = TestTerrain.Create();
    readonly Camera _camera = new Camera();
    readonly CameraCollection _cameras = new CameraCollection();

    public GridTests() {
      _cameras.Add(_camera);
    }

    Grid CreateGrid(StreamSettings streamSettings = null, int cellsPerSide = 2) {
      // cellsPerSide splits the 16 m terrain into that many cells along each axis, so the default
      // of 2 gives 8 m cells.
      return new Grid(TestTerrain.CreateData(_terrain, true), _cameras, cellsPerSide, new BuildSettings { Compress = true }, streamSettings ?? new StreamSettings());
    }

    [Fact]
    public void AGridBuildsEveryCell() {
      // 16 m in three cells: each texel is spawned by exactly one of them.
      using Grid grid = CreateGrid(cellsPerSide: 3);
      TestTerrain.UpdateUntilBuilt(grid);

      for (int layer = 0; layer < 2; layer++) {
        int count = 0;
        foreach (Cell cell in grid.Cells) count += cell.DetailLayers[layer].InstanceCount;
        // The cell counts must add up to the whole-terrain count for each layer, so a texel
        // spawned twice, or not at all, at a cell border fails the test.
        Assert.Equal(TestTerrain.ExpectedCount(_terrain, new TerrainRect(0, 0, 16, 16), layer), count);
      }
      // With three cells per side, cell (0, 0) lies in the corner of layer 0's painted 12 x 12
      // block, so its count is above zero.
      Assert.True(grid.Cells[0, 0].DetailLayers[0].InstanceCount > 0);
    }

    [Fact]
    public void AnEditRebuildsWhatItTouched() {
      using Grid grid = CreateGrid();
      TestTerrain.UpdateUntilBuilt(grid);

      // Layer 1 inside cell (0, 1) only.
      TestTerrain.Paint(_terrain.terrainData, 1, 1, 12, 2, 2, (x, y) => 6);
      // The rect (1, 12, 2, 2) covers x 1..2 and z 12..13, which lie only in cell (0, 1). So only
      // that cell's layer 1 may get a Replacement, and layer 0, which is unchanged, gets none.
      grid.Refresh(TerrainData.RefreshFlags.Detailmap, new TerrainRect(1, 12, 2, 2));
      TestTerrain.UpdateUntilBuilt(grid);
      foreach (Cell cell in grid.Cells) {
        bool edited = cell.X == 0 && cell.Z == 1;
        Assert.Null(cell.DetailLayers[0].Replacement);
        Assert.Equal(edited, cell.DetailLayers[1].Replacement != null);
      }
      // The replacement must hold exactly the instances the repainted texels of cell (0, 1) ask
      // for.
      Assert.Equal(TestTerrain.ExpectedCount(_terrain, grid.Cells[0, 1].LocalBounds, 1), TestTerrain.Shown(grid.Cells[0, 1], 1).InstanceCount);

      // Heights inside cell (1, 0): all of its layers.
      _terrain.terrainData.SetHeights(10, 2, new float[,] { { 0.9f, 0.9f }, { 0.9f, 0.9f } });
      // A heightmap edit at x 10..11, z 2..3 replaces both layers of cell (1, 0), but not the
      // untouched cell (1, 1).
      grid.Refresh(TerrainData.RefreshFlags.Heightmap, new TerrainRect(10, 2, 2, 2));
      TestTerrain.UpdateUntilBuilt(grid);
      Assert.NotNull(grid.Cells[1, 0].DetailLayers[0].Replacement);
      Assert.NotNull(grid.Cells[1, 0].DetailLayers[1].Replacement);
      Assert.Null(grid.Cells[1, 1].DetailLayers[0].Replacement);

      // A new detail resolution: every cell.
      _terrain.terrainData.SetDetailResolution(32, 8);
      TestTerrain.Paint(_terrain.terrainData, 0, 0, 0, 32, 32, (x, y) => 2);
      // After the resize, each 8 m cell holds 16 x 16 texels of value 2, and at density 0.5 each
      // texel rounds to one instance, so 256. Layer 1 is not repainted after the resize, so it
      // must show none.
      grid.Refresh(TerrainData.RefreshFlags.All, new TerrainRect(0, 0, 16, 16));
      TestTerrain.UpdateUntilBuilt(grid);
      foreach (Cell cell in grid.Cells) {
        Assert.Equal(16 * 16, TestTerrain.Shown(cell, 0).InstanceCount);
        Assert.Equal(0, TestTerrain.Shown(cell, 1).InstanceCount);
      }
    }

    [Fact]
    public void CellsOutOfRangeAreClearedAndBuiltWhenTheCameraComesBack() {
      // The camera is above local (4, 4) of the terrain at (10, 5, 20), inside cell (0, 0). With
      // StreamOutDistance 5, cell (1, 0) stays unbuilt and its DetailLayers entry is null.
      _camera.transform.position = new Vector3(14, 6, 24);
      using Grid grid = CreateGrid(new StreamSettings { Stream = true, StreamOutDistance = 5 });
      TestTerrain.UpdateUntilBuilt(grid);
      Assert.True(TestTerrain.Shown(grid.Cells[0, 0], 0).InstanceCount > 0);
      Assert.Null(grid.Cells[1, 0].DetailLayers[0]);

      // Moving to local (12, 4) builds cell (1, 0) in full and clears cell (0, 0) back to null.
      _camera.transform.position = new Vector3(22, 6, 24);
      TestTerrain.UpdateUntilBuilt(grid);
      Assert.Null(grid.Cells[0, 0].DetailLayers[0]);
      Assert.Equal(TestTerrain.ExpectedCount(_terrain, grid.Cells[1, 0].LocalBounds, 0), TestTerrain.Shown(grid.Cells[1, 0], 0).InstanceCount);

      // Coming back must rebuild cell (0, 0) with its full expected count.
      _camera.transform.position = new Vector3(14, 6, 24);
      TestTerrain.UpdateUntilBuilt(grid);
      Assert.Equal(TestTerrain.ExpectedCount(_terrain, grid.Cells[0, 0].LocalBounds, 0), TestTerrain.Shown(grid.Cells[0, 0], 0).InstanceCount);
    }

    [Fact]
    public void MovingACellShiftsItsBoundsAndItsLayers() {
      using Grid grid = CreateGrid();
      TestTerrain.UpdateUntilBuilt(grid);
      Cell cell = grid.Cells[0, 0];
      // This heightmap refresh gives layer 0 of cell (0, 0) a Replacement, so the move can be
      // checked on the replacement too.
      grid.Refresh(TerrainData.RefreshFlags.Heightmap, new TerrainRect(1, 1, 1, 1));
      TestTerrain.UpdateUntilBuilt(grid);
      Bounds replacementBounds = cell.DetailLayers[0].Replacement.WorldBounds;
      Bounds cellBounds = cell.WorldBounds, layerBounds = cell.DetailLayers[0].WorldBounds, compressedBounds = cell.DetailLayers[1].WorldBounds;
      Vector4 instance = cell.DetailLayers[0].Instances[0].GetColumn(3);

      var offset = new Vector3(100, 0, -50);
      // Column 3 of an instance matrix holds its translation, so the offset must appear there, as
      // well as in the cell's bounds, both layers' bounds and the replacement's bounds.
      cell.Move(offset, false);

      Assert.Equal(cellBounds.center + offset, cell.WorldBounds.center);
      Assert.Equal(layerBounds.center + offset, cell.DetailLayers[0].WorldBounds.center);
      Assert.Equal((Vector3)instance + offset, (Vector3)cell.DetailLayers[0].Instances[0].GetColumn(3));
      Assert.Equal(compressedBounds.center + offset, cell.DetailLayers[1].WorldBounds.center);
      Assert.Equal(replacementBounds.center + offset, cell.DetailLayers[0].Replacement.WorldBounds.center);
    }

    [Fact]
    public void CameraCollectionDropsDestroyedCameras() {
      var removed = 0;
      _cameras.Removed += entry => removed++;
      // Adding a camera that is already registered returns false and leaves the count at 1.
      Assert.False(_cameras.Add(_camera));
      Assert.Equal(1, _cameras.Count);

      var other = new Camera();
      int otherId = other.GetInstanceID();
      _cameras.Add(other);
      Object.Destroy(other);
      // Remove by instance id still succeeds after the camera is destroyed, and it raises Removed
      // once.
      Assert.True(_cameras.Remove(otherId));

      Object.Destroy(_camera);
      // Validate finds the destroyed registered camera and removes it, raising Removed a second
      // time.
      _cameras.Validate();
      Assert.Equal(0, _cameras.Count);
      Assert.Equal(2, removed);
    }

  }

}
