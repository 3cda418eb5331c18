using System;
using UnityEngine;

namespace BrisaFen.Rendering.Nature.Streaming {

  /// <summary>
  /// Tells how far each cell is from the nearest camera. The camera positions are kept on the main
  /// thread, because the build threads that ask may not touch the engine's objects.
  /// </summary>
  public class CellStreamer {

    readonly Grid _grid;
    readonly CameraCollection _cameras;
    Vector3[] _cameraPositions = new Vector3[0];

    public CellStreamer(Grid grid, CameraCollection cameras) {
      _grid = grid;
      _cameras = cameras;
    }

    /// <summary>
    /// Called on the main thread: drops destroyed cameras and keeps the positions of the others.
    /// </summary>
    public void Update() {
      _cameras.Validate();
      var positions = new Vector3[_cameras.Count];
      for (int i = 0; i < positions.Length; i++) positions[i] = _cameras[i].Camera.transform.position;
      _cameraPositions = positions;
    }

    /// <summary>
    /// The distance from the nearest camera to the centre of the cell's WorldBounds, or infinity with
    /// no camera.
    /// </summary>
    public double GetDistanceToCamera(int x, int z, bool squared) {
      Vector3 center = _grid.Cells[x, z].WorldBounds.center;
      double nearest = double.PositiveInfinity;
      foreach (Vector3 position in _cameraPositions) nearest = Math.Min(nearest, (position - center).sqrMagnitude);
      return squared ? nearest : Math.Sqrt(nearest);
    }

  }

}
