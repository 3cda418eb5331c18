using Unity.Collections;

namespace BrisaFen.Memory {

  /// <summary>
  /// Hands out native buffers for the build threads and frees them again.
  /// </summary>
  public class MemoryPool {

    public static readonly MemoryPool Shared = new MemoryPool();

    public NativeArray<T> AllocNative<T>(int count) where T : struct {
      return new NativeArray<T>(count, Allocator.Persistent);
    }

    /// <summary>
    /// Disposes the array and leaves it default, so IsCreated is false afterwards.
    /// </summary>
    public void Free<T>(ref NativeArray<T> array) where T : struct {
      array.Dispose();
      array = default;
    }

  }

}
