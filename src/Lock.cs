using System;
using System.Collections.Generic;
using System.Threading;

namespace BrisaFen.Threading {

  /// <summary>
  /// Enters the monitor of an object and records who holds it; disposing it exits. Instead of
  /// hanging, it throws a TimeoutException that names the holder when the monitor cannot be had.
  /// </summary>
  public struct Lock : IDisposable {

    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    readonly object _lockObject;

    public Lock(object lockObject, ref int owner, int id, Dictionary<int, string> names) {
      if (!Monitor.TryEnter(lockObject, Timeout)) {
        names.TryGetValue(owner, out string holder);
        names.TryGetValue(id, out string name);
        throw new TimeoutException($"{name} could not take the lock within {Timeout.TotalSeconds} seconds; it is held by {holder}.");
      }
      owner = id;
      _lockObject = lockObject;
    }

    public void Dispose() {
      Monitor.Exit(_lockObject);
    }

  }

}
