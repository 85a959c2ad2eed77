// Stand-in for Java.Nio buffers: managed arrays with a position and limit; the stand-ins read the arrays directly.
using System;

namespace Java.Nio
{
    public abstract class Buffer : Java.Lang.Object
    {
        internal int Pos, Limit;
        internal readonly int Capacity;

        protected Buffer(int capacity) { Capacity = Limit = capacity; }

        public virtual Buffer Position(int newPosition)
        {
            if (newPosition < 0 || newPosition > Limit) throw new ArgumentException("position " + newPosition);
            Pos = newPosition;
            return this;
        }

        // The bytes from the position to the limit, as GL reads them.
        internal static byte[] RemainingBytes(Buffer buffer) => buffer switch
        {
            ByteBuffer b => b.Bytes[b.Pos..b.Limit],
            FloatBuffer f => System.Runtime.InteropServices.MemoryMarshal.AsBytes(f.Floats.AsSpan(f.Pos, f.Limit - f.Pos)).ToArray(),
            _ => throw new NotSupportedException()
        };
    }

    public sealed class ByteOrder : Java.Lang.Object
    {
        public static readonly ByteOrder BigEndian = new ByteOrder(), LittleEndian = new ByteOrder();
        public static ByteOrder NativeOrder() => BitConverter.IsLittleEndian ? LittleEndian : BigEndian;
    }

    public class ByteBuffer : Buffer
    {
        internal readonly byte[] Bytes;

        ByteBuffer(int capacity) : base(capacity) { Bytes = new byte[capacity]; }

        public static ByteBuffer Allocate(int capacity) => new ByteBuffer(capacity);
        public static ByteBuffer AllocateDirect(int capacity) => new ByteBuffer(capacity);
        /// <summary>
        /// The order is ignored, where Java's order() sets the byte order of later multi-byte
        /// access.
        /// </summary>
        public ByteBuffer Order(ByteOrder bo) => this;
        /// <summary>
        /// The floats get their own array, not shared with Bytes as a Java view would be.
        /// </summary>
        public FloatBuffer AsFloatBuffer() => new FloatBuffer((Limit - Pos) / 4);
    }

    public class FloatBuffer : Buffer
    {
        internal readonly float[] Floats;

        internal FloatBuffer(int capacity) : base(capacity) { Floats = new float[capacity]; }

        public FloatBuffer Put(float[] src)
        {
            if (src.Length > Limit - Pos) throw new InvalidOperationException("BufferOverflowException");
            src.CopyTo(Floats, Pos);
            Pos += src.Length;
            return this;
        }
    }
}
