// Stand-in for the Unity engine's Bounds and Rect, which cannot run outside the engine.
// Only the members that the library, its tests and its example call.
using System;

namespace UnityEngine {

  /// <summary>
  /// Axis-aligned box kept as its centre and extents (half the size).
  /// </summary>
  public struct Bounds {

    public Vector3 center;
    public Vector3 extents;

    public Bounds(Vector3 center, Vector3 size) {
      this.center = center;
      extents = size * 0.5f;
    }

    public Vector3 size => extents * 2;
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public void Encapsulate(Vector3 point) {
      Vector3 lo = min, hi = max;
      SetMinMax(
        new Vector3(MathF.Min(lo.x, point.x), MathF.Min(lo.y, point.y), MathF.Min(lo.z, point.z)),
        new Vector3(MathF.Max(hi.x, point.x), MathF.Max(hi.y, point.y), MathF.Max(hi.z, point.z)));
    }

    public void Encapsulate(Bounds bounds) {
      Encapsulate(bounds.min);
      Encapsulate(bounds.max);
    }

    void SetMinMax(Vector3 lo, Vector3 hi) {
      extents = (hi - lo) * 0.5f;
      center = lo + extents;
    }

    public static bool operator ==(Bounds a, Bounds b) => a.center == b.center && a.extents == b.extents;
    public static bool operator !=(Bounds a, Bounds b) => !(a == b);

    public override bool Equals(object other) => other is Bounds b && this == b;
    public override int GetHashCode() => HashCode.Combine(center, extents);
    public override string ToString() => $"Center: {center}, Extents: {extents}";

  }

  public struct Rect {

    public float x, y, width, height;

    public Rect(float x, float y, float width, float height) {
      this.x = x;
      this.y = y;
      this.width = width;
      this.height = height;
    }

    public bool Overlaps(Rect other) =>
      other.x + other.width > x && other.x < x + width && other.y + other.height > y && other.y < y + height;

  }

}
