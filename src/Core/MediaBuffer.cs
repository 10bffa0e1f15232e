using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GarriTor
{
    /// <summary>
    /// A window of Count elements into Array, starting at Offset. Pin fixes the array in memory
    /// for native code and returns the address of the window's first element; Unpin releases it.
    /// </summary>
    public class OffsetBuffer<T>
    {
        private GCHandle pin;

        public OffsetBuffer(T[] array) : this(array, 0, array.Length)
        {
        }

        public OffsetBuffer(T[] array, int offset, int count)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (offset < 0 || count < 0 || offset + count > array.Length)
                throw new ArgumentOutOfRangeException("count");
            Array = array;
            Offset = offset;
            Count = count;
        }

        public T[] Array { get; private set; }

        public int Offset { get; private set; }

        public int Count { get; private set; }

        public T this[int index]
        {
            get { return Array[Offset + index]; }
            set { Array[Offset + index] = value; }
        }

        public IntPtr Pin()
        {
            if (!pin.IsAllocated)
                pin = GCHandle.Alloc(Array, GCHandleType.Pinned);
            return Marshal.UnsafeAddrOfPinnedArrayElement(Array, Offset);
        }

        public void Unpin()
        {
            if (pin.IsAllocated)
                pin.Free();
        }

        /// <summary>
        /// The window's elements as a new array.
        /// </summary>
        public T[] ToArray()
        {
            T[] result = new T[Count];
            System.Array.Copy(Array, Offset, result, 0, Count);
            return result;
        }
    }

    /// <summary>
    /// Media data with its presentation times and key-frame flag.
    /// </summary>
    public class MediaBuffer<T>
    {
        public MediaBuffer(T[] data) : this(new OffsetBuffer<T>(data))
        {
        }

        public MediaBuffer(OffsetBuffer<T> buffer)
        {
            Buffer = buffer;
        }

        public OffsetBuffer<T> Buffer { get; set; }

        public TimeSpan StartTime { get; set; }

        public TimeSpan EndTime { get; set; }

        public bool IsKeyFrame { get; set; }

        /// <summary>
        /// Takes the times and key-frame flag of another buffer and returns this one.
        /// </summary>
        public MediaBuffer<T> CopyMetaDataFrom(MediaBuffer<T> other)
        {
            StartTime = other.StartTime;
            EndTime = other.EndTime;
            IsKeyFrame = other.IsKeyFrame;
            return this;
        }
    }

    public class MediaBufferCollection<T> : List<T>
    {
    }

    /// <summary>
    /// A source of reusable output buffers that a decoder or capture device may be given.
    /// </summary>
    public class LockableOffsetBufferProvider<T>
    {
    }

    /// <summary>
    /// A picture: Width by Height pixels in Format, rows Stride bytes apart.
    /// </summary>
    public class PictureMediaBuffer : MediaBuffer<byte>
    {
        public PictureMediaBuffer(int size) : base(new byte[size])
        {
        }

        public PictureMediaBuffer(byte[] data) : base(data)
        {
        }

        public int Width { get; set; }

        public int Height { get; set; }

        public int Stride { get; set; }

        public PictureFormat Format { get; set; }
    }

    public class Rgb24PictureMediaBuffer : PictureMediaBuffer
    {
        public Rgb24PictureMediaBuffer(int size) : base(size)
        {
            Format = PictureFormat.Rgb24;
        }
    }

    /// <summary>
    /// A Y plane of Height rows, then one plane of interleaved U and V samples at half the width
    /// and height.
    /// </summary>
    public class Nv12PictureMediaBuffer : PictureMediaBuffer
    {
        public Nv12PictureMediaBuffer(int size) : base(size)
        {
            Format = PictureFormat.Nv12;
        }
    }
}
