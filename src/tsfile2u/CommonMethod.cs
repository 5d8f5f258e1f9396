using System;

namespace tsfile2u
{
	/// <summary>
	/// Helpers shared by the reader, the tables and the window.
	/// </summary>
	class CommonMethod
	{
		/// <summary>
		/// CRC-32/MPEG-2 (poly 0x04C11DB7, init 0xFFFFFFFF, no reflection, no final xor).
		/// Over a whole PSI section, its CRC included, it gives 0.
		/// </summary>
		internal static uint crc32( byte[] data, int offset, int length )
		{
			uint crc = 0xFFFFFFFF;
			for (int i = offset; i < offset + length; i++)
			{
				crc ^= (uint)data[i] << 24;
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
				}
			}
			return crc;
		}

		/// <summary>
		/// 0 when the two ranges hold the same bytes.
		/// </summary>
		internal static int memcmp( byte[] a, int aOffset, byte[] b, int bOffset, int length )
		{
			for (int i = 0; i < length; i++)
			{
				int diff = a[aOffset + i] - b[bOffset + i];
				if (diff != 0)
				{
					return diff;
				}
			}
			return 0;
		}

		/// <summary>
		/// Seconds as "HH:MM:SS".
		/// </summary>
		internal static string sec2time( int sec )
		{
			return String.Format("{0:00}:{1:00}:{2:00}", sec / 3600, sec / 60 % 60, sec % 60);
		}

		/// <summary>
		/// value held within min..max; a max below min (a MaximumSize of 0) sets no upper limit.
		/// </summary>
		internal static int mathRange( int value, int min, int max )
		{
			if (max >= min)
			{
				value = Math.Min(value, max);
			}
			return Math.Max(value, min);
		}
	}
}
