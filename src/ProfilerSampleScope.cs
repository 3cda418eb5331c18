using UnityEngine.Profiling;

namespace BrisaFen.Rendering.Nature.Profiling {

  /// <summary>
  /// Hands named samples to the engine's profiler.
  /// </summary>
  public static class ProfilerSampleScope {

    public static void Begin(string name) {
      Profiler.BeginSample(name);
    }

    public static void End() {
      Profiler.EndSample();
    }

  }

}
