/*
 * Carries a spawner's output: terrain-local instance matrices and how many were written.
 */
using Unity.Collections;
using UnityEngine;

namespace BrisaFen.Rendering.Nature.Spawning {

  public struct SpawnResult {

    public Bounds Bounds;
    /// <summary>
    /// Spawner stops at Instances.Length, so Count never exceeds it.
    /// </summary>
    public int Count;
    public NativeArray<Matrix4x4> Instances;

  }

}
