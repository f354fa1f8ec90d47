// Stand-in for Unity.Collections.NativeArray<T> (Unity engine, not available here); the elements live in a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>>
        where T : struct
    {
        private T[] m_Buffer;

        /// <summary>
        /// The allocator and options are ignored, so the buffer is always zeroed, unlike Unity,
        /// where UninitializedMemory leaves it uncleared.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }
            m_Buffer = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            m_Buffer = (T[])array.Clone();
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            m_Buffer = array.ToArray();
        }

        internal NativeArray(T[] shared)
        {
            m_Buffer = shared;
        }

        internal T[] Buffer => m_Buffer;

        public int Length => m_Buffer == null ? 0 : m_Buffer.Length;

        public bool IsCreated => m_Buffer != null;

        public T this[int index]
        {
            get => Live[index];
            set => Live[index] = value;
        }

        private T[] Live
        {
            get
            {
                if (m_Buffer == null)
                {
                    throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
                }
                return m_Buffer;
            }
        }

        /// <summary>
        /// Only this copy of the struct loses its buffer and other copies keep working, unlike
        /// Unity, where disposing invalidates every copy.
        /// </summary>
        public void Dispose()
        {
            m_Buffer = null;
        }

        public T[] ToArray() => (T[])Live.Clone();

        public void CopyFrom(T[] array) => Copy(array, this);

        public void CopyFrom(NativeArray<T> array) => Copy(array, this);

        public void CopyTo(T[] array) => Copy(this, array);

        public void CopyTo(NativeArray<T> array) => Copy(this, array);

        /// <summary>
        /// A longer destination is filled only up to the source's length, unlike Unity, which
        /// throws when the two lengths differ.
        /// </summary>
        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => Copy(src, dst, src.Length);

        public static void Copy(T[] src, NativeArray<T> dst) => Copy(src, dst, src.Length);

        public static void Copy(NativeArray<T> src, T[] dst) => Copy(src, dst, src.Length);

        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Array.Copy(src.Live, dst.Live, length);

        public static void Copy(T[] src, NativeArray<T> dst, int length) => Array.Copy(src, dst.Live, length);

        public static void Copy(NativeArray<T> src, T[] dst, int length) => Array.Copy(src.Live, dst, length);

        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            Array.Copy(src.Live, srcIndex, dst.Live, dstIndex, length);
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Live).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Buffer, other.m_Buffer);
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => m_Buffer == null ? 0 : m_Buffer.GetHashCode();
        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);
        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);
    }
}
