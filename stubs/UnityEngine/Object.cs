// Stand-in for the Unity engine's objects and components, which cannot run outside the engine.
// Only the members that the library, its tests and its example call. Nothing is rendered.
using System;
using System.Threading;

namespace UnityEngine {

  /// <summary>
  /// A destroyed object compares equal to null, as the engine's objects do.
  /// </summary>
  public class Object {

    static int _nextId;
    readonly int _id = Interlocked.Increment(ref _nextId);
    bool _destroyed;

    public int GetInstanceID() => _id;

    public static void Destroy(Object obj) {
      if (obj != null) obj._destroyed = true;
    }

    public static bool operator ==(Object a, Object b) {
      bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
      if (aNull || bNull) return aNull && bNull;
      return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => other is Object o && this == o;
    public override int GetHashCode() => _id;

  }

  public class Transform {
    public Vector3 position;
  }

  public class Component : Object {
    public Transform transform { get; } = new Transform();
  }

  public class Camera : Component { }

  public class Material : Object { }

  public class Texture2D : Object {

    public uint updateCount { get; private set; }

    public void IncrementUpdateCount() => updateCount++;

  }

  public class Terrain : Component {

    public TerrainData terrainData;
    public float detailObjectDensity = 1;

    public Vector3 GetPosition() => transform.position;

  }

  public static class Debug {
    public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
  }

}

namespace UnityEngine.Profiling {

  /// <summary>
  /// Nothing records samples here.
  /// </summary>
  public static class Profiler {
    public static void BeginSample(string name) { }
    public static void EndSample() { }
  }

}

namespace Unity.Collections {

  public enum Allocator {
    Persistent
  }

  /// <summary>
  /// Backed by a managed array.
  /// </summary>
  public struct NativeArray<T> : System.IDisposable where T : struct {

    T[] _array;

    public NativeArray(int length, Allocator allocator) {
      _array = new T[length];
    }

    public int Length => _array.Length;
    public bool IsCreated => _array != null;

    public T this[int index] { get => _array[index]; set => _array[index] = value; }

    public void Dispose() => _array = null;

  }

}
