namespace BrisaFen.Rendering.Nature {

  /// <summary>
  /// Makes the detail layers of the cells.
  /// </summary>
  public class DetailLayerPool {

    public static readonly DetailLayerPool Global = new DetailLayerPool();

    public DetailLayer Create(TerrainDetail detail, Cell cell, bool compressed) {
      return new DetailLayer(detail, cell, compressed);
    }

  }

}
