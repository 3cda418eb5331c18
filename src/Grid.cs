using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

using BrisaFen.Rendering.Nature.Streaming;

namespace BrisaFen.Rendering.Nature {

  /// <summary>
  /// The library's start: splits a terrain into cells and builds their detail layers on worker
  /// threads. The host calls Update once a frame on its main thread, Refresh after it edited the
  /// terrain, and Dispose at the end.
  /// </summary>
  public class Grid : IDisposable {

    public readonly TerrainData TerrainData;
    public readonly CellStreamer CellStreamer;
    public readonly BuildSettings BuildSettings;
    public readonly StreamSettings StreamSettings;
    public readonly Cell[,] Cells;

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// The task that waits for each cell, null while the cell is built or building. Guards the
    /// other per-cell state as well.
    /// </summary>
    readonly BuildTask[,] _waiting;
    readonly bool[,] _streamedOut;
    readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
    int _running;

    public Grid(TerrainData terrainData, CameraCollection cameras, int cellsPerSide, BuildSettings buildSettings, StreamSettings streamSettings) {

      TerrainData = terrainData;
      BuildSettings = buildSettings;
      StreamSettings = streamSettings;
      Cells = new Cell[cellsPerSide, cellsPerSide];
      _waiting = new BuildTask[cellsPerSide, cellsPerSide];
      _streamedOut = new bool[cellsPerSide, cellsPerSide];

      float width = terrainData.Size.x / cellsPerSide;
      float length = terrainData.Size.z / cellsPerSide;
      for (int x = 0; x < cellsPerSide; x++) {
        for (int z = 0; z < cellsPerSide; z++) Cells[x, z] = new Cell(terrainData, new TerrainRect(x * width, z * length, width, length), x, z);
      }

      CellStreamer = new CellStreamer(this, cameras);
      CellStreamer.Update();
      foreach (Cell cell in Cells) Wait(cell, null);

    }

    /// <summary>
    /// True while a build runs, or a task waits for a cell in range.
    /// </summary>
    public bool IsBuilding {
      get {
        if (_running > 0) return true;
        lock (_waiting) {
          foreach (BuildTask task in _waiting) {
            if (task != null && IsInRange(task.Cell)) return true;
          }
        }
        return false;
      }
    }

    /// <summary>
    /// Called once a frame on the main thread: answers the data requests of the builds, clears the
    /// cells that streamed out and starts the waiting tasks of the cells in range.
    /// </summary>
    public void Update() {

      TerrainData.Streamer.Update();
      CellStreamer.Update();

      lock (_waiting) {
        foreach (Cell cell in Cells) {
          if (cell.IsBuilding) continue;
          if (!IsInRange(cell)) {
            if (!_streamedOut[cell.X, cell.Z]) {
              cell.Clear();
              Wait(cell, null);
              _streamedOut[cell.X, cell.Z] = true;
            }
          } else {
            _streamedOut[cell.X, cell.Z] = false;
            BuildTask task = _waiting[cell.X, cell.Z];
            _waiting[cell.X, cell.Z] = null;
            if (task != null) Start(task);
          }
        }
      }

    }

    /// <summary>
    /// The host reports an edit of the terrain. A change that TerrainData takes as a rebuild rebuilds
    /// every cell; otherwise the cells overlapping the rect rebuild all layers for heights, and for
    /// detail maps the layers that changed.
    /// </summary>
    public void Refresh(TerrainData.RefreshFlags flags, TerrainRect rect) {

      TerrainData.Refresh(flags, rect);
      if (TerrainData.RequiresRebuild) {
        foreach (Cell cell in Cells) Wait(cell, null);
        TerrainData.DontRebuild();
        return;
      }

      bool[] dirtyLayers = null;
      if ((flags & TerrainData.RefreshFlags.Heightmap) == 0) {
        if ((flags & TerrainData.RefreshFlags.Detailmap) == 0) return;
        dirtyLayers = TerrainData.Modifications.GetChangedDetailLayers(rect);
        if (Array.IndexOf(dirtyLayers, true) < 0) return;
      }

      foreach (Cell cell in Cells) {
        if (cell.LocalBounds.Overlaps(rect)) Wait(cell, (bool[])dirtyLayers?.Clone());
      }

    }

    /// <summary>
    /// Cancels the running builds, then disposes the cells and TerrainData.
    /// </summary>
    public void Dispose() {

      lock (_waiting) IsDisposed = true;
      _cancellation.Cancel();
      // A running build may still wait for its data, which only the main thread answers.
      while (_running > 0) {
        TerrainData.Streamer.Update();
        Thread.Sleep(1);
      }
      foreach (Cell cell in Cells) cell.Dispose();
      TerrainData.Dispose();

    }

    bool IsInRange(Cell cell) {
      return !StreamSettings.Stream
        || CellStreamer.GetDistanceToCamera(cell.X, cell.Z, true) <= StreamSettings.StreamOutDistance * StreamSettings.StreamOutDistance;
    }

    /// <summary>
    /// A task already waiting for the cell is combined with the new one.
    /// </summary>
    void Wait(Cell cell, bool[] dirtyLayers) {
      Wait(new BuildTask(this, TerrainData, CellStreamer, cell, dirtyLayers, BuildSettings, StreamSettings));
    }

    void Wait(BuildTask task) {
      lock (_waiting) {
        if (IsDisposed) return;
        BuildTask waiting = _waiting[task.Cell.X, task.Cell.Z];
        _waiting[task.Cell.X, task.Cell.Z] = waiting?.Combine(task) ?? task;
      }
    }

    /// <summary>
    /// Runs the task on a worker thread: RequestData, then Build. A build that throws is logged, and
    /// one that gives -1 waits again.
    /// </summary>
    void Start(BuildTask task) {

      task.Cell.IsBuilding = true;
      Interlocked.Increment(ref _running);
      CancellationToken cancellationToken = _cancellation.Token;
      Task.Run(() => {
        try {
          task.RequestData((buildTask, token) => {
            if (buildTask.Build(token) < 0) Wait(buildTask);
          }, cancellationToken);
        } catch (Exception exception) {
          if (!IsDisposed) {
            Debug.LogException(exception);
            Wait(task);
          }
        } finally {
          task.Cell.IsBuilding = false;
          Interlocked.Decrement(ref _running);
        }
      });

    }

  }

}
