/*
 * Imitates Unity's NativeArray and NativeSlice on an ordinary managed array: no native memory is
 * allocated, and the allocator is only checked, never acted on.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    /// <summary>
    /// NativeArray backed by a managed array. Copies of the struct share the same memory, as in Unity. Dispose frees it
    /// for every copy: the disposing copy reports IsCreated false, and any access through another copy throws
    /// ObjectDisposedException (Unity's safety checks behave alike). Memory is always cleared.
    /// </summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal sealed class Buffer
        {
            public T[] data;
            public bool disposed;
        }

        private Buffer m_Buffer;

        /// <summary>
        /// The options argument is ignored, so the array always starts zeroed, whereas Unity leaves
        /// the memory uninitialized when UninitializedMemory is passed.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException("length", "Length must be >= 0");
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", "allocator");
            m_Buffer = new Buffer { data = new T[length] };
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException("array");
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", "allocator");
            m_Buffer = new Buffer { data = (T[])array.Clone() };
        }

        public bool IsCreated { get { return m_Buffer != null; } }

        private T[] Data
        {
            get
            {
                if (m_Buffer == null || m_Buffer.disposed)
                    throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
                return m_Buffer.data;
            }
        }

        public int Length { get { return Data.Length; } }

        public T this[int index]
        {
            get
            {
                T[] d = Data;
                if ((uint)index >= (uint)d.Length) throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + d.Length + "' Length.");
                return d[index];
            }
            set
            {
                T[] d = Data;
                if ((uint)index >= (uint)d.Length) throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + d.Length + "' Length.");
                d[index] = value;
            }
        }

        public void Dispose()
        {
            if (m_Buffer == null || m_Buffer.disposed)
                throw new ObjectDisposedException("The NativeArray is already disposed or was never created");
            m_Buffer.disposed = true;
            m_Buffer.data = null;
            m_Buffer = null;
        }

        public T[] ToArray() { return (T[])Data.Clone(); }

        public NativeSlice<T> Slice(int start, int length) { return new NativeSlice<T>(this, start, length); }

        internal T[] Array { get { return Data; } }

        public IEnumerator<T> GetEnumerator()
        {
            T[] d = Data;
            for (int i = 0; i < d.Length; i++) yield return d[i];
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A view of part of a NativeArray (shares its memory).</summary>
    public struct NativeSlice<T> : IEnumerable<T> where T : struct
    {
        private NativeArray<T> m_Array;
        private int m_Start;
        private int m_Length;

        public NativeSlice(NativeArray<T> array, int start, int length)
        {
            int arrayLength = array.Length;
            if (start < 0) throw new ArgumentOutOfRangeException("start", "Slice start " + start + " < 0.");
            if (length < 0) throw new ArgumentOutOfRangeException("length", "Slice length " + length + " < 0.");
            if (start + length > arrayLength)
                throw new ArgumentException("Slice start + length (" + (start + length) + ") range must be <= array.Length (" + arrayLength + ")");
            m_Array = array;
            m_Start = start;
            m_Length = length;
        }

        public int Length { get { return m_Length; } }

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + m_Length + "' Length.");
                return m_Array.Array[m_Start + index];
            }
            set
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + m_Length + "' Length.");
                m_Array.Array[m_Start + index] = value;
            }
        }

        public T[] ToArray()
        {
            T[] res = new T[m_Length];
            if (m_Length > 0) System.Array.Copy(m_Array.Array, m_Start, res, 0, m_Length);
            return res;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_Length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
