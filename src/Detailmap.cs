/*
 * Holds one square grid of integer detail densities in unmanaged memory, Resolution cells per
 * side. Clearing, copying, comparison and raw-pointer access are forwarded to the underlying
 * UnmanagedArray. The indexer returns a reference, so callers read and write cells in place.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using BrisaFen.Memory;

namespace BrisaFen.Rendering.Nature
{
    public class Detailmap : IDisposable
    {
        public readonly int Resolution;

        /// <summary>
        /// Owned by this map and freed only through Dispose.
        /// </summary>
        private readonly UnmanagedArray<int> _data;

        public bool IsDisposed => _data.IsDisposed;

        public ref int this[int x, int y] => ref _data[x, y];

        public Detailmap(int resolution)
        {
            Resolution = resolution;
            _data = new UnmanagedArray<int>(resolution, resolution);
        }

        public void Dispose()
        {
            _data.Dispose();
        }

        /// <summary>
        /// Copies Resolution squared elements, so other must be at least as large as this map.
        /// </summary>
        public void CopyTo(Detailmap other)
        {
            _data.Copy(other._data, Resolution * Resolution);
        }

        public void Clear(in DetailmapRect rect)
        {
            Clear(rect.X, rect.Y, rect.Width, rect.Height);
        }

        public void Clear(int x, int y, int width, int height)
        {
            _data.Clear(x, y, width, height);
        }

        public void CopyFrom(int[,] source, int sourceX, int sourceY, int sourceLengthX, int sourceLengthY, int destinationX, int destinationY, int width, int height, bool flipSourceLayout)
        {
            _data.CopyFrom(source, sourceX, sourceY, sourceLengthX, sourceLengthY, destinationX, destinationY, width, height, flipSourceLayout);
        }

        public int Compare(Detailmap other)
        {
            return _data.Compare(other._data);
        }

        public int Compare(Detailmap other, int y)
        {
            return _data.Compare(other._data, y);
        }

        /// <summary>
        /// The pointer refers to the same memory that Dispose releases, so it must not be used
        /// after disposal.
        /// </summary>
        public unsafe int* GetUnsafePtr()
        {
            return (int*)_data.GetUnsafePtr();
        }
    }
}
