namespace BrisaFen.Rendering.Nature {

  public class BuildSettings {

    /// <summary>
    /// Layers whose detail supports indirect instancing keep their instances compressed.
    /// </summary>
    public bool Compress;

    /// <summary>
    /// Compressed positions cover -CompressionRange..+CompressionRange on each axis.
    /// </summary>
    public float CompressionRange = 4096;

  }

}
