/*
 * Enumerates a quoted ASCII value one byte at a time, reading straight from the shared reader and
 * stopping at the closing quote.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace TriLibCore.Fbx.ASCII
{
	public struct ASCIIValueEnumerator : IEnumerator<byte>
	{
		private readonly BinaryReader _reader;

		public ASCIIValueEnumerator(FBXASCIIReader reader)
		{
			_reader = reader;
			Current = 0;
		}

		public void Dispose() { }

		/// <summary>
		/// Each call consumes one byte, and a quote (34) ends the enumeration while still being
		/// consumed and left in Current.
		/// </summary>
		public bool MoveNext()
		{
			Current = _reader.ReadByte();
			return Current != 34;
		}

		public void Reset() { }

		public byte Current { get; private set; }

		object IEnumerator.Current
		{
			get { return Current; }
		}
	}
}
