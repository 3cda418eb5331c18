using System;
using System.Runtime.InteropServices;

namespace BrisaFen.Memory
{
    /// <summary>
    /// A 2D or 3D array in unmanaged memory, zeroed when made. Element [i, j] is at
    /// i * length1 + j, and [i, j, k] at (i * length1 + j) * length2 + k. It must be disposed to
    /// free that memory.
    /// </summary>
    public unsafe class UnmanagedArray<T> : IDisposable where T : unmanaged
    {
        private T* _pointer;
        private readonly int _length1;
        private readonly int _length2;

        public readonly int Length;

        public bool IsDisposed => _pointer == null;

        public UnmanagedArray(int length0, int length1) : this(length0, length1, 1)
        {
        }

        public UnmanagedArray(int length0, int length1, int length2)
        {
            _length1 = length1;
            _length2 = length2;
            Length = length0 * length1 * length2;
            _pointer = (T*)Marshal.AllocHGlobal(Length * sizeof(T));
            new Span<T>(_pointer, Length).Clear();
        }

        public ref T this[int i, int j] => ref _pointer[i * _length1 + j];

        public ref T this[int i, int j, int k] => ref _pointer[(i * _length1 + j) * _length2 + k];

        public void* GetUnsafePtr()
        {
            return _pointer;
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal((IntPtr)_pointer);
            _pointer = null;
        }

        /// <summary>
        /// Copies the first count elements into other, never more than the smaller of the two holds.
        /// </summary>
        public void Copy(UnmanagedArray<T> other, int count)
        {
            count = Math.Min(count, Math.Min(Length, other.Length));
            new Span<T>(_pointer, count).CopyTo(new Span<T>(other._pointer, count));
        }

        /// <summary>
        /// Zeroes [x, x + width) x [y, y + height).
        /// </summary>
        public void Clear(int x, int y, int width, int height)
        {
            for (int i = x; i < x + width; i++)
                new Span<T>(_pointer + (i * _length1 + y) * _length2, height * _length2).Clear();
        }

        /// <summary>
        /// Copies the source block that starts at (sourceX, sourceY), at most width x height and no
        /// more than the source holds past its start, to [destinationX + i, destinationY + j].
        /// Without flip the source is read as source[x, y], with flip as source[y, x].
        /// </summary>
        public void CopyFrom(T[,] source, int sourceX, int sourceY, int sourceLengthX, int sourceLengthY, int destinationX, int destinationY, int width, int height, bool flipSourceLayout)
        {
            width = Math.Min(width, sourceLengthX - sourceX);
            height = Math.Min(height, sourceLengthY - sourceY);
            for (int i = 0; i < width; i++)
                for (int j = 0; j < height; j++)
                    this[destinationX + i, destinationY + j] = flipSourceLayout ? source[sourceY + j, sourceX + i] : source[sourceX + i, sourceY + j];
        }

        /// <summary>
        /// 0 when both hold the same bytes, otherwise negative or positive by the first differing
        /// byte, as memcmp does.
        /// </summary>
        public int Compare(UnmanagedArray<T> other)
        {
            return Bytes(0, Length).SequenceCompareTo(other.Bytes(0, other.Length));
        }

        /// <summary>
        /// Compares only the elements whose first index is line.
        /// </summary>
        public int Compare(UnmanagedArray<T> other, int line)
        {
            int count = _length1 * _length2;
            return Bytes(line * count, count).SequenceCompareTo(other.Bytes(line * count, count));
        }

        private ReadOnlySpan<byte> Bytes(int start, int count)
        {
            return new ReadOnlySpan<byte>(_pointer + start, count * sizeof(T));
        }
    }
}
