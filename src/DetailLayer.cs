using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace BrisaFen.Rendering.Nature {

  /// <summary>
  /// One detail layer of one cell: its own copy of the instances, which a renderer draws. A new build
  /// waits as Replacement until the renderer swaps it in.
  /// </summary>
  public class DetailLayer : IDisposable {

    public readonly TerrainDetail Detail;
    public readonly Cell Cell;
    public readonly bool IsCompressed;

    /// <summary>
    /// World matrices, or for a compressed layer nothing: its CompressedInstances are local to the
    /// terrain and Translation takes them to world.
    /// </summary>
    public readonly List<Matrix4x4> Instances = new List<Matrix4x4>();
    public readonly List<CompressedMatrix> CompressedInstances = new List<CompressedMatrix>();
    public readonly List<Vector4> Colors = new List<Vector4>();
    public Matrix4x4 Translation { get; private set; } = Matrix4x4.identity;

    public int InstanceCount { get; private set; }
    public Bounds WorldBounds { get; private set; }
    public DetailLayer Replacement { get; private set; }

    public bool RequiresCpuColor {
      get {
        DetailColor color = Detail.GetProperty<DetailColor>();
        return color.DryColor != color.HealthyColor;
      }
    }

    bool _isLocked;
    Bounds _instanceBounds;

    internal DetailLayer(TerrainDetail detail, Cell cell, bool compressed) {
      Detail = detail;
      Cell = cell;
      IsCompressed = compressed;
    }

    /// <summary>
    /// Adds world matrices, and their colours when they were made (colors may be default).
    /// </summary>
    public void AddInstances(NativeArray<Matrix4x4> instances, NativeArray<Vector4> colors, int count, Matrix4x4 translate) {
      CheckUnlocked();
      for (int i = 0; i < count; i++) {
        Instances.Add(instances[i]);
        AddBoundsPoint(instances[i].GetColumn(3));
      }
      AddColors(colors, count);
    }

    /// <summary>
    /// Adds compressed local matrices; the local ones only serve the bounds.
    /// </summary>
    public void AddInstances(NativeArray<CompressedMatrix> compressed, NativeArray<Matrix4x4> instances, NativeArray<Vector4> colors, int count, Matrix4x4 translate) {
      CheckUnlocked();
      Translation = translate;
      for (int i = 0; i < count; i++) {
        CompressedInstances.Add(compressed[i]);
        AddBoundsPoint(translate.MultiplyPoint3x4(instances[i].GetColumn(3)));
      }
      AddColors(colors, count);
    }

    /// <summary>
    /// Fits WorldBounds to the instances' world positions, or takes the given bounds when there are none.
    /// </summary>
    public void RecalculateBounds(Bounds bounds) {
      WorldBounds = InstanceCount > 0 ? _instanceBounds : bounds;
    }

    /// <summary>
    /// The layer waits as Replacement; one already waiting is disposed.
    /// </summary>
    public void Replace(DetailLayer layer) {
      Replacement?.Dispose();
      Replacement = layer;
    }

    /// <summary>
    /// The data is final: adding instances afterwards throws.
    /// </summary>
    public void LockData() {
      _isLocked = true;
    }

    public void Move(Vector3 offset, bool clearCache) {
      Matrix4x4 translate = Matrix4x4.Translate(offset);
      if (IsCompressed) Translation = translate * Translation;
      for (int i = 0; i < Instances.Count; i++) Instances[i] = translate * Instances[i];
      _instanceBounds.center += offset;
      WorldBounds = new Bounds(WorldBounds.center + offset, WorldBounds.size);
      Replacement?.Move(offset, clearCache);
    }

    public void Dispose() {
      InstanceCount = 0;
      Instances.Clear();
      CompressedInstances.Clear();
      Colors.Clear();
    }

    void CheckUnlocked() {
      if (_isLocked) throw new InvalidOperationException("The detail layer's data is locked.");
    }

    void AddBoundsPoint(Vector3 position) {
      if (InstanceCount++ > 0) _instanceBounds.Encapsulate(position);
      else _instanceBounds = new Bounds(position, Vector3.zero);
    }

    void AddColors(NativeArray<Vector4> colors, int count) {
      if (!colors.IsCreated) return;
      for (int i = 0; i < count; i++) Colors.Add(colors[i]);
    }

  }

}
