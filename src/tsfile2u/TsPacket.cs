using System;

namespace tsfile2u
{
	/// <summary>
	/// Static helpers that read the fields of one TS packet.
	/// </summary>
	class TsPacket
	{
		internal enum PacketType
		{
			PAT,
			PMT,
			PCR,
			TOT,
			EIT,
			ETC,
			NULL,
		}

		/// <summary>
		/// The stream_type byte of a PMT entry.
		/// </summary>
		internal enum MPEG2StreamType
		{
			Reserved1 = 0x00,
			ISO_IEC_13818_6_TYPE_D = 0x0D,
		}

		/// <summary>
		/// PCR values wrap at 2^33.
		/// </summary>
		const long PCR_MASK = (1L << 33) - 1;

		internal static int getPid( byte[] data, int start )
		{
			return ((data[start + 1] & 0x1F) << 8) | data[start + 2];
		}

		internal static bool getPayloadUnitStartIndicator( byte[] data, int start )
		{
			return (data[start + 1] & 0x40) != 0;
		}

		/// <summary>
		/// Index of the payload after the header and any adaptation field (the pointer field,
		/// when there is one, is not skipped).
		/// </summary>
		internal static int getSectionStartIndex( byte[] data, int start )
		{
			int index = start + 4;
			if ((data[start + 3] & 0x20) != 0)
			{
				index += 1 + data[start + 4];
			}
			return index;
		}

		/// <summary>
		/// The 33-bit PCR base (90kHz): 0 when the packet has no PCR, -1 when the PCR is flagged
		/// discontinuous, -2 when the packet does not start with 0x47.
		/// </summary>
		internal static long getPcrtime( byte[] data, int start )
		{
			if (data[start] != 0x47)
			{
				return -2;
			}
			// adaptation field with a length that holds the flags and the 6 PCR bytes
			if ((data[start + 3] & 0x20) == 0 || data[start + 4] < 7 || (data[start + 5] & 0x10) == 0)
			{
				return 0;
			}
			if ((data[start + 5] & 0x80) != 0)
			{
				return -1;
			}
			return ((long)data[start + 6] << 25) | ((long)data[start + 7] << 17)
				| ((long)data[start + 8] << 9) | ((long)data[start + 9] << 1) | ((long)data[start + 10] >> 7);
		}

		/// <summary>
		/// Milliseconds from start to now, modulo 2^33, so a step backwards comes out as about
		/// 26.5 hours.
		/// </summary>
		internal static long pcr2msec( long start, long now )
		{
			return ((now - start) & PCR_MASK) / 90;
		}

		internal static long pcrAddMsec( long pcr, long msec )
		{
			return (pcr + msec * 90) & PCR_MASK;
		}

		/// <summary>
		/// Reads the JST_time of a TOT (0x73) or TDT (0x70) section that starts in this packet.
		/// </summary>
		internal static bool getTotDatetime( byte[] data, int start, out DateTime datetime )
		{
			datetime = DateTime.MinValue;
			if (data[start] != 0x47 || !getPayloadUnitStartIndicator(data, start))
			{
				return false;
			}
			int index = getSectionStartIndex(data, start);
			if (index >= start + 188)
			{
				return false;
			}
			index += data[index] + 1;
			if (index + 8 > start + 188 || (data[index] != 0x73 && data[index] != 0x70))
			{
				return false;
			}
			int mjd = (data[index + 3] << 8) | data[index + 4];
			int hour = bcd2int(data[index + 5]);
			int minute = bcd2int(data[index + 6]);
			int second = bcd2int(data[index + 7]);
			if (hour > 23 || minute > 59 || second > 59)
			{
				return false;
			}
			datetime = new DateTime(1858, 11, 17).AddDays(mjd).Add(new TimeSpan(hour, minute, second));
			return true;
		}

		static int bcd2int( byte bcd )
		{
			return (bcd >> 4) * 10 + (bcd & 0x0F);
		}

		/// <summary>
		/// The PMT PIDs of one-segment broadcasts.
		/// </summary>
		internal static bool is1SegPmtPid( int pid )
		{
			return 0x1FC8 <= pid && pid <= 0x1FCF;
		}

		/// <summary>
		/// True when 0x47 stands at i and at the next count packet starts that lie before tail.
		/// </summary>
		internal static bool isSync( byte[] buff, int i, int tail, int packetSize, int count )
		{
			if (i < 0 || i >= tail || buff[i] != 0x47)
			{
				return false;
			}
			for (int n = 1; n <= count && i + n * packetSize < tail; n++)
			{
				if (buff[i + n * packetSize] != 0x47)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The nearest index at or after i where the packets are in sync; i itself when none is found.
		/// </summary>
		internal static int syncPacket( byte[] buff, int i, int tail, int packetSize, bool debug_sync_error )
		{
			for (int j = i; j < tail; j++)
			{
				if (isSync(buff, j, tail, packetSize, 3))
				{
					if (j != i && debug_sync_error)
					{
						CommonLog.write_debug("0x47同期 " + i + "=>" + j);
					}
					return j;
				}
			}
			return i;
		}

		/// <summary>
		/// The nearest index at or before i where the packets are in sync; head when none is found,
		/// so a caller stepping back from i does not search the same bytes again.
		/// </summary>
		internal static int syncPacketReverse( byte[] buff, int i, int head, int packetSize )
		{
			for (int j = i; j >= head; j--)
			{
				if (isSync(buff, j, buff.Length, packetSize, 3))
				{
					// the packets before j, as far as they lie after head, start with 0x47 too
					int n = 1;
					while (n <= 3 && j - n * packetSize >= head && buff[j - n * packetSize] == 0x47)
					{
						n++;
					}
					if (n > 3 || j - n * packetSize < head)
					{
						return j;
					}
				}
			}
			return head;
		}

		/// <summary>
		/// 188, 192 or 204 when 0x47 repeats at that spacing; 0 when the data is no TS.
		/// </summary>
		internal static int analyzePacketSize( byte[] buff, int start )
		{
			int[] sizes = { 188, 192, 204 };
			for (int i = start; i < start + 204 && i < buff.Length; i++)
			{
				foreach (int size in sizes)
				{
					// at least two packets, and up to eight
					if (i + size < buff.Length && isSync(buff, i, buff.Length, size, 7))
					{
						return size;
					}
				}
			}
			return 0;
		}
	}
}
