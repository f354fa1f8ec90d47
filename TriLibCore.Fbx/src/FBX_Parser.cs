/*
 * Exposes one array property of a parsed FBX node as a read-only IList of int, long, float or
 * double, reading each element on demand through the FBXProperties it wraps. Each accessor fixes
 * its Count at construction, and the indexer and CopyTo both go through a private GetElement. In
 * ASCII files GetElement asks the properties' ASCII getters for the element. In binary files it
 * has the Processor load the array, seeks to the element, reads it and releases the active reader.
 * Out-of-range indices return zero, and every mutating or searching member throws
 * NotSupportedException.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Runtime.InteropServices;
using TriLibCore.Utils;
using UnityEngine;


namespace TriLibCore.Fbx
{
	/// <summary>
	/// Reads each element as a 32-bit integer and reinterprets its bits as an IEEE 754 single, so
	/// there is no numeric conversion: the integer 0x3F800000 becomes 1.0f, not 1065353216.0f.
	/// </summary>
	public class PropertyAccessorIEE754 : IList<float>
	{
		private FBXProperties _properties;
		private readonly byte[] _bytesInt;
		private int _count;
		/// <summary>
		/// Writes the int's four bytes into the shared _bytesInt buffer and returns that same
		/// array, so a later call overwrites what an earlier caller got back.
		/// </summary>
		private byte[] GetBytesInt(int value, int offset)
		{
			var bytes = _bytesInt;
			offset = Mathf.Clamp(offset, 0, _bytesInt.Length - 1);
			unsafe
			{
				fixed (byte* arrayBuffer = &bytes[offset])
				{
					*(int*) arrayBuffer = value;
				}
			}
			return bytes;
		}

		public PropertyAccessorIEE754(FBXProperties properties)
		{
			// Count is taken once from GetPropertyArrayLength, and GetElement bounds-checks
			// against this cached value.
			_count = properties.GetPropertyArrayLength();
			_properties = properties;
			_bytesInt = new byte[4];
			IsReadOnly = true;
		}

		public IEnumerator<float> GetEnumerator()
		{
			return new PropertyAccessorIEnumerator<float>(this);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Add(float item)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			throw new NotSupportedException();
		}

		public bool Contains(float item)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Makes one GetElement call per element, so in binary files every element repeats the
		/// load, seek and release. The target needs room for arrayIndex + Count items, or the array
		/// store throws.
		/// </summary>
		public void CopyTo(float[] array, int arrayIndex)
		{
			for (var i = 0; i < Count; ++i)
			{
				array[arrayIndex + i] = GetElement(i);
			}
		}

		public bool Remove(float item)
		{
			throw new NotSupportedException();
		}

		public int Count => _count;

		public bool IsReadOnly { get; }
		public int IndexOf(float item)
		{
			throw new NotSupportedException();
		}

		public void Insert(int index, float item)
		{
			throw new NotSupportedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		public float this[int index]
		{
			get => GetElement(index);
			// The setter and all mutating members throw, and IsReadOnly is set to true in the
			// constructor to match.
			set => throw new NotSupportedException();
		}

		private unsafe float GetElement(int i)
		{
			// Negative or too-large indices yield 0 instead of an exception, so a bad index cannot
			// be told apart from a stored zero.
			if (i < 0 || i >= Count)
			{
				return 0.0F;
			}

			int value;
			if (_properties.IsASCII)
			{
				// The ASCII value goes through the same bit reinterpretation below as a binary
				// one.
				value = _properties.ASCIIGetIntValue(i);
			}
			else
			{
				// Decoded, DecodedMemoryStream and DecodedBinaryReader are passed by ref, so
				// LoadArrayProperty can set or reuse the properties' own decoding state. The Seek
				// that follows is relative to the current position, so it relies on the reader
				// being at element 0 after the load. With an ActiveSubDataSize of 4, element 3
				// lies 12 bytes further on.
				_properties.Processor.LoadArrayProperty(_properties, ref _properties.Decoded, ref _properties.DecodedMemoryStream, ref _properties.DecodedBinaryReader, out _, out _);
				_properties.Processor.ActiveBinaryReader.BaseStream.Seek(i * _properties.Processor.ActiveSubDataSize, SeekOrigin.Current);
				value = _properties.Processor.ActiveBinaryReader.ReadInt32();
				// Releasing after each read keeps calls independent, because the next GetElement
				// loads and seeks again from the start.
				_properties.Processor.ReleaseActiveBinaryReader();
			}
			var val = *(float*) &value;
			// A NaN bit pattern is returned as 0, so callers never see NaN from this accessor.
			if (float.IsNaN(val))
			{
				val = 0;
			}
			return val;
		}
	}

	/// <summary>
	/// Binary elements pass through BinaryConvertIntValue together with the data type that the load
	/// reported, rather than being read as a raw Int32.
	/// </summary>
	public class PropertyAccessorInt : IList<int>
	{
		private FBXProperties _properties;
		private int _count;
		
		public PropertyAccessorInt(FBXProperties properties)
		{
			_count = properties.GetPropertyArrayLength();
			_properties = properties;
			IsReadOnly = true;
		}

		public IEnumerator<int> GetEnumerator()
		{
			return new PropertyAccessorIEnumerator<int>(this);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Add(int item)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			throw new NotSupportedException();
		}

		public bool Contains(int item)
		{
			throw new NotSupportedException();
		}

		public void CopyTo(int[] array, int arrayIndex)
		{
			for (var i = 0; i < Count; ++i)
			{
				array[arrayIndex + i] = GetElement(i);
			}
		}

		public bool Remove(int item)
		{
			throw new NotSupportedException();
		}

		public int Count => _count;

		public bool IsReadOnly { get; }
		
		public int IndexOf(int item)
		{
			throw new NotSupportedException();
		}

		public void Insert(int index, int item)
		{
			throw new NotSupportedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		public int this[int index]
		{
			get => GetElement(index);
			set => throw new NotSupportedException();
		}

		private int GetElement(int i)
		{
			if (i < 0 || i >= Count)
			{
				return 0;
			}

			if (_properties.IsASCII)
			{
				return _properties.ASCIIGetIntValue(i);
			}

			// Same load, relative seek, read and release sequence as the float-bits accessor, but
			// the result is converted according to dataType.
			var property = _properties.Processor.LoadArrayProperty(_properties, ref _properties.Decoded, ref _properties.DecodedMemoryStream, ref _properties.DecodedBinaryReader, out var dataType, out _);
			_properties.Processor.ActiveBinaryReader.BaseStream.Seek(i * _properties.Processor.ActiveSubDataSize, SeekOrigin.Current);
			var result = _properties.BinaryConvertIntValue(_properties.Processor.ActiveBinaryReader, property, dataType);
			_properties.Processor.ReleaseActiveBinaryReader();
			return result;
		}
	}

	/// <summary>
	/// With isTime set, every element is treated as an FBX time and clamped on its way out.
	/// </summary>
	public class PropertyAccessorLong : IList<long>
	{
		private FBXProperties _properties;
		private bool _isTime;
		private int _count;

		/// <summary>
		/// isTime only affects GetElement's clamping; Count and the read path are the same either
		/// way.
		/// </summary>
		public PropertyAccessorLong(FBXProperties properties, bool isTime)
		{
			_count = properties.GetPropertyArrayLength();
			_properties = properties;
			_isTime = isTime;
			IsReadOnly = true;
		}

		public IEnumerator<long> GetEnumerator()
		{
			return new PropertyAccessorIEnumerator<long>(this);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Add(long item)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			throw new NotSupportedException();
		}

		public bool Contains(long item)
		{
			throw new NotSupportedException();
		}

		public void CopyTo(long[] array, int arrayIndex)
		{
			for (var i = 0; i < Count; ++i)
			{
				array[arrayIndex + i] = GetElement(i);
			}
		}

		public bool Remove(long item)
		{
			throw new NotSupportedException();
		}

		public int Count => _count;

		public bool IsReadOnly { get; }

		public int IndexOf(long item)
		{
			throw new NotSupportedException();
		}

		public void Insert(int index, long item)
		{
			throw new NotSupportedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		public long this[int index]
		{
			get => GetElement(index);
			set => throw new NotSupportedException();
		}

		private long GetElement(int i)
		{
			if (i < 0 || i >= Count)
			{
				return 0;
			}

			long result;
			float fbxTime;
			if (_properties.IsASCII)
			{
				result = _properties.ASCIIGetLongValue(i);
				if (_isTime)
				{
					fbxTime = _properties.Processor.Document.ConvertFromFBXTime(result);
					// The value is converted with ConvertFromFBXTime only for the range check.
					// Anything beyond ±100000 is replaced by ConvertToFBXTime(±100000), so a time
					// that converts to 250000 comes back as ConvertToFBXTime(100000). Values
					// inside the range are returned unchanged in their stored units.
					if (fbxTime > 100000)
					{
						return _properties.Processor.Document.ConvertToFBXTime(100000);
					}
					if (fbxTime < -100000)
					{
						return _properties.Processor.Document.ConvertToFBXTime(-100000);
					}
				}
				return result;
			}

			var property = _properties.Processor.LoadArrayProperty(_properties, ref _properties.Decoded, ref _properties.DecodedMemoryStream, ref _properties.DecodedBinaryReader, out var dataType, out _);
			_properties.Processor.ActiveBinaryReader.BaseStream.Seek(i * _properties.Processor.ActiveSubDataSize, SeekOrigin.Current);
			result = _properties.BinaryConvertLongValue(_properties.Processor.ActiveBinaryReader, property, dataType);
			_properties.Processor.ReleaseActiveBinaryReader();
			// The binary path applies the same clamp as the ASCII path above, after the reader has
			// already been released.
			if (_isTime)
			{
				fbxTime = _properties.Processor.Document.ConvertFromFBXTime(result);
				if (fbxTime > 100000)
				{
					return _properties.Processor.Document.ConvertToFBXTime(100000);
				}
				if (fbxTime < -100000)
				{
					return _properties.Processor.Document.ConvertToFBXTime(-100000);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Unlike PropertyAccessorIEE754, this accessor converts numerically through ASCIIGetFloatValue
	/// or BinaryConvertFloatValue and has no NaN check.
	/// </summary>
	public class PropertyAccessorFloat : IList<float>
	{
		private FBXProperties _properties;
		private int _count;

		public PropertyAccessorFloat(FBXProperties properties)
		{
			_count = properties.GetPropertyArrayLength();
			_properties = properties;
			IsReadOnly = true;
		}

		public IEnumerator<float> GetEnumerator()
		{
			return new PropertyAccessorIEnumerator<float>(this);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Add(float item)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			throw new NotSupportedException();
		}

		public bool Contains(float item)
		{
			throw new NotSupportedException();
		}

		public void CopyTo(float[] array, int arrayIndex)
		{
			for (var i = 0; i < Count; ++i)
			{
				array[arrayIndex + i] = GetElement(i);
			}
		}

		public bool Remove(float item)
		{
			throw new NotSupportedException();
		}

		public int Count => _count;

		public bool IsReadOnly { get; }

		public int IndexOf(float item)
		{
			throw new NotSupportedException();
		}

		public void Insert(int index, float item)
		{
			throw new NotSupportedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		public float this[int index]
		{
			get => GetElement(index);
			set => throw new NotSupportedException();
		}

		private float GetElement(int i)
		{
			if (i < 0 || i >= Count)
			{
				return 0.0F;
			}

			if (_properties.IsASCII)
			{
				return _properties.ASCIIGetFloatValue(i);
			}

			// dataType from the load tells BinaryConvertFloatValue how the stored element is
			// encoded. ActiveSubDataSize sets the stride of the seek.
			var property = _properties.Processor.LoadArrayProperty(_properties, ref _properties.Decoded, ref _properties.DecodedMemoryStream, ref _properties.DecodedBinaryReader, out var dataType, out _);
			_properties.Processor.ActiveBinaryReader.BaseStream.Seek(i * _properties.Processor.ActiveSubDataSize, SeekOrigin.Current);
			var result = _properties.BinaryConvertFloatValue(_properties.Processor.ActiveBinaryReader, property, dataType);
			_properties.Processor.ReleaseActiveBinaryReader();
			return result;
		}
	}

	/// <summary>
	/// Double counterpart of PropertyAccessorFloat, with the same bounds rule and the same
	/// ASCII/binary split.
	/// </summary>
	public class PropertyAccessorDouble : IList<double>
	{
		private FBXProperties _properties;
		private int _count;
		
		public PropertyAccessorDouble(FBXProperties properties)
		{
			_count = properties.GetPropertyArrayLength();
			_properties = properties;
			IsReadOnly = true;
		}

		public IEnumerator<double> GetEnumerator()
		{
			return new PropertyAccessorIEnumerator<double>(this);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Add(double item)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			throw new NotSupportedException();
		}

		public bool Contains(double item)
		{
			throw new NotSupportedException();
		}

		public void CopyTo(double[] array, int arrayIndex)
		{
			for (var i = 0; i < Count; ++i)
			{
				array[arrayIndex + i] = GetElement(i);
			}
		}

		public bool Remove(double item)
		{
			throw new NotSupportedException();
		}

		public int Count => _count;

		public bool IsReadOnly { get; }

		public int IndexOf(double item)
		{
			throw new NotSupportedException();
		}

		public void Insert(int index, double item)
		{
			throw new NotSupportedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		public double this[int index]
		{
			get => GetElement(index);
			set => throw new NotSupportedException();
		}

		private double GetElement(int i)
		{
			if (i < 0 || i >= Count)
			{
				// The float literal widens to 0.0 as a double, so an out-of-range index gives
				// plain zero here as well.
				return 0.0F;
			}

			if (_properties.IsASCII)
			{
				return _properties.ASCIIGetDoubleValue(i);
			}

			// Each call repeats the full load and release, so reading n elements performs n loads.
			var property = _properties.Processor.LoadArrayProperty(_properties, ref _properties.Decoded, ref _properties.DecodedMemoryStream, ref _properties.DecodedBinaryReader, out var dataType, out _);
			_properties.Processor.ActiveBinaryReader.BaseStream.Seek(i * _properties.Processor.ActiveSubDataSize, SeekOrigin.Current);
			var result = _properties.BinaryConvertDoubleValue(_properties.Processor.ActiveBinaryReader, property, dataType);
			_properties.Processor.ReleaseActiveBinaryReader();
			return result;
		}
	}
}
