using System;
using System.IO;

namespace tsfile2u
{
	/// <summary>
	/// A block of file data; position is the file offset of data[0].
	/// </summary>
	class clsReadBuffer
	{
		internal byte[] data;
		internal long position;
		internal int length;

		/// <summary>
		/// Reads up to size bytes from the stream's current position; returns the bytes read.
		/// </summary>
		internal int readFile( FileStream fStream, int size )
		{
			position = fStream.Position;
			data = new byte[size];
			length = fStream.Read(data, 0, size);
			return length;
		}

		internal void allocateEmpty( int size )
		{
			data = new byte[size];
			length = 0;
		}

		/// <summary>
		/// Appends len bytes after the current content.
		/// </summary>
		internal void addData( byte[] src, int offset, int len )
		{
			Array.Copy(src, offset, data, length, len);
			length += len;
		}

		/// <summary>
		/// Makes those bytes the whole content; src may be this buffer's own data.
		/// </summary>
		internal void overWrite( byte[] src, int offset, int len )
		{
			Array.Copy(src, offset, data, 0, len);
			length = len;
		}
	}
}
