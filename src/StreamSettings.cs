namespace BrisaFen.Rendering.Nature.Streaming {

  public class StreamSettings {

    /// <summary>
    /// When set, cells beyond StreamOutDistance from every camera are cleared and not built.
    /// </summary>
    public bool Stream;

    public float StreamOutDistance = 100;

  }

}
