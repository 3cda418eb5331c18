namespace BrisaFen.Rendering.Nature.Spawning {

  /// <summary>
  /// Places the instances of one detail layer inside a terrain rect.
  /// </summary>
  public interface ISpawner {

    /// <summary>
    /// The most instances that Spawn writes for the rect.
    /// </summary>
    int GetCapacity(TerrainData terrainData, TerrainRect rect);

    /// <summary>
    /// Writes terrain-local matrices into result.Instances and their number into result.Count.
    /// </summary>
    void Spawn(TerrainData terrainData, TerrainRect rect, ref SpawnResult result);

  }

}
