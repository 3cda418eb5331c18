using Unity.Collections;
using UnityEngine;

namespace BrisaFen.Rendering.Nature {

  /// <summary>
  /// An instance's matrix in 20 bytes: its position relative to an origin, quantised to 16 bits an
  /// axis over -range..+range, its rotation about Y in 16 bits, and its width and height scale.
  /// </summary>
  public struct CompressedMatrix {

    public ushort X;
    public ushort Y;
    public ushort Z;
    public ushort RotationY;
    public float Width;
    public float Height;

    public static void Compress(NativeArray<Matrix4x4> source, NativeArray<CompressedMatrix> destination, int count, Vector3 origin, float range) {
      for (int i = 0; i < count; i++) {
        Matrix4x4 matrix = source[i];
        Vector3 position = (Vector3)matrix.GetColumn(3) - origin;
        // Column 0 is (cos, 0, -sin) times the width for a rotation about Y.
        float angle = System.MathF.Atan2(-matrix.m20, matrix.m00);
        if (angle < 0) angle += 2 * System.MathF.PI;
        destination[i] = new CompressedMatrix {
          X = Quantise(position.x, range),
          Y = Quantise(position.y, range),
          Z = Quantise(position.z, range),
          RotationY = (ushort)Mathf.RoundToInt(angle / (2 * System.MathF.PI) * ushort.MaxValue),
          Width = ((Vector3)matrix.GetColumn(0)).magnitude,
          Height = ((Vector3)matrix.GetColumn(1)).magnitude
        };
      }
    }

    static ushort Quantise(float value, float range) {
      return (ushort)Mathf.RoundToInt(Mathf.Clamp01((value + range) / (2 * range)) * ushort.MaxValue);
    }

  }

}
