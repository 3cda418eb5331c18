/*
 * Keeps an ordered list of cameras, each paired with the instance id it had when added, so a
 * camera can still be looked up or removed by id after its Unity object is destroyed. Add refuses
 * cameras already present, and Add, both Remove overloads and Validate raise Added or Removed for
 * each entry they change. Lookups are linear scans over the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaFen.Rendering.Nature {

  /// <summary>
  /// A light weight camera collection that tries to prevent references to destroyed objects ...
  /// </summary>
  public class CameraCollection : IEnumerable<CameraCollection.Entry> {

    /// <summary>
    /// The id is captured once at construction, so it stays usable for lookup and removal after the
    /// camera is gone.
    /// </summary>
    public struct Entry {

      public readonly int Id;
      public readonly Camera Camera;

      public Entry(Camera camera) {
        // The camera must be non-null here, since GetInstanceID is called on it directly.
        Id = camera.GetInstanceID();
        Camera = camera;
      }

    }

    #region Fields

    List<Entry> _cameras = new List<Entry>();

    #endregion

    #region Properties

    public int Count { get => _cameras.Count; }

    public Entry this[int index] { get => _cameras[index]; }

    #endregion

    #region Events

    public event Action<Entry> Added;
    public event Action<Entry> Removed;

    #endregion

    /// <summary>
    /// Returns the camera with the given instance id, or null - you must check for null when using this!
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public Camera GetCameraById(int id) {
      for (int i = 0, l = _cameras.Count; i < l; i++) {
        if (_cameras[i].Id == id) return _cameras[i].Camera; 
      }
      return null;
    }

    /// <summary>
    /// Removes destroyed cameras.
    /// </summary>
    public void Validate() {

      // Remove destroyed cameras ...
      for (int i = _cameras.Count - 1; i > -1; i--) {
        // Walking backward keeps the indices of unvisited entries valid after RemoveAt; a
        // destroyed camera compares equal to null through Unity's overloaded equality.
        if (_cameras[i].Camera == null) {
          Entry entry = _cameras[i];
          _cameras.RemoveAt(i);
          // Removed fires after the entry has left the list, so handlers already see the reduced
          // Count.
          Removed?.Invoke(entry);
        }
      }

    }

    public bool Add(Camera camera) {
      // Matching is by camera reference, so adding the same camera twice returns false and raises
      // no event.
      if (!Contains(camera)) {
        Entry entry = new Entry(camera);
        _cameras.Add(entry);
        Added?.Invoke(entry);
        return true;
      }
      return false;
    }

    public bool Remove(Camera camera) {
      for (int i = 0; i < _cameras.Count; i++) {
        if (_cameras[i].Camera == camera) {
          Entry entry = _cameras[i];
          _cameras.RemoveAt(i);
          Removed?.Invoke(entry);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Removes only the first entry with this id, without needing a live Camera reference.
    /// </summary>
    public bool Remove(int camera) {
      for (int i = 0; i < _cameras.Count; i++) {
        if (_cameras[i].Id == camera) {
          Entry entry = _cameras[i];
          _cameras.RemoveAt(i);
          Removed?.Invoke(entry);
          return true;
        }
      }
      return false;
    }

    public bool Contains(Camera camera) {
      for (int i = 0; i < _cameras.Count; i++) {
        if (_cameras[i].Camera == camera) return true;
      }
      return false;
    }

    /// <summary>
    /// The list's own enumerator is returned, so Add, Remove or Validate called during enumeration
    /// throws InvalidOperationException.
    /// </summary>
    public IEnumerator<Entry> GetEnumerator() {
      return _cameras.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return _cameras.GetEnumerator();
    }

  }

}
