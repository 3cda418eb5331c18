// Stand-in for the Unity engine's Mathf, which cannot run outside the engine.
// Only the members that the library, its tests and its example call; PerlinNoise is a real 2D Perlin noise.
using System;

namespace UnityEngine {

  public static class Mathf {

    public const float Deg2Rad = MathF.PI / 180f;

    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);

    static readonly int[] _permutation = CreatePermutation();

    static int[] CreatePermutation() {
      var random = new Random(0);
      var p = new int[512];
      for (int i = 0; i < 256; i++) p[i] = i;
      for (int i = 255; i > 0; i--) {
        int j = random.Next(i + 1);
        (p[i], p[j]) = (p[j], p[i]);
      }
      Array.Copy(p, 0, p, 256, 256);
      return p;
    }

    /// <summary>
    /// Gradient noise on a unit lattice, mapped from about -1..1 to 0..1.
    /// </summary>
    public static float PerlinNoise(float x, float y) {
      int xi = FloorToInt(x) & 255, yi = FloorToInt(y) & 255;
      float xf = x - MathF.Floor(x), yf = y - MathF.Floor(y);
      float u = Fade(xf), v = Fade(yf);
      int[] p = _permutation;
      int aa = p[p[xi] + yi], ab = p[p[xi] + yi + 1], ba = p[p[xi + 1] + yi], bb = p[p[xi + 1] + yi + 1];
      float noise = LerpUnclamped(
        LerpUnclamped(Gradient(aa, xf, yf), Gradient(ba, xf - 1, yf), u),
        LerpUnclamped(Gradient(ab, xf, yf - 1), Gradient(bb, xf - 1, yf - 1), u), v);
      // Unity's PerlinNoise can return values slightly below 0 or above 1, but this stub clamps to
      // 0..1, and its lattice comes from a seeded shuffle, so its values need not match Unity's.
      return Clamp01((noise + 1) * 0.5f);
    }

    static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
    static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;

    static float Gradient(int hash, float x, float y) {
      switch (hash & 3) {
        case 0: return x + y;
        case 1: return -x + y;
        case 2: return x - y;
        default: return -x - y;
      }
    }

  }

}
