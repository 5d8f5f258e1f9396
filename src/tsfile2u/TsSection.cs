using System;
using System.IO;

namespace tsfile2u
{
	/// <summary>
	/// One PSI section assembled from the packets of one PID.
	/// </summary>
	class TsSection
	{
		private int pid;
		private MemoryStream assembling;
		private byte[] last_section;
		private int change_count;
		private TsSectionHeader header = new TsSectionHeader();
		internal int ChangeCount
		{
			get
			{
				return change_count;
			}
		}
		internal TsSectionHeader SectionHeader
		{
			get
			{
				return header;
			}
		}
		internal TsSection( int pid )
		{
			this.pid = pid;
		}
		/// <summary>
		/// Takes one packet: a packet with payload_unit_start finishes the section before its
		/// pointer field and starts a new one after it, other packets continue the section.
		/// </summary>
		internal void put( byte[] data, int start )
		{
			if (data[start] != 0x47 || TsPacket.getPid(data, start) != pid || (data[start + 3] & 0x10) == 0)
			{
				return;
			}
			int index = TsPacket.getSectionStartIndex(data, start);
			int tail = start + 188;
			if (index >= tail)
			{
				return;
			}
			if (TsPacket.getPayloadUnitStartIndicator(data, start))
			{
				int pointer = data[index];
				index++;
				if (assembling != null)
				{
					assembling.Write(data, index, Math.Min(pointer, tail - index));
					complete();
				}
				index += pointer;
				if (index >= tail)
				{
					assembling = null;
					return;
				}
				assembling = new MemoryStream();
			}
			if (assembling != null)
			{
				assembling.Write(data, index, tail - index);
				complete();
			}
		}
		/// <summary>
		/// Keeps the section once all its bytes are there and its CRC holds.
		/// </summary>
		private void complete()
		{
			byte[] buff = assembling.ToArray();
			if (buff.Length < 3)
			{
				return;
			}
			int length = 3 + (((buff[1] & 0x0F) << 8) | buff[2]);
			if (buff.Length < length)
			{
				return;
			}
			assembling = null;
			// a section of stuffing (0xFF) or one too short for its header and CRC is dropped
			if (buff[0] == 0xFF || length < 12 || CommonMethod.crc32(buff, 0, length) != 0)
			{
				return;
			}
			if (last_section == null || last_section.Length != length || CommonMethod.memcmp(buff, 0, last_section, 0, length) != 0)
			{
				last_section = new byte[length];
				Array.Copy(buff, last_section, length);
				header.table_id_extension = (buff[3] << 8) | buff[4];
				change_count++;
			}
		}
		/// <summary>
		/// The body after the 8-byte header up to the CRC; null before any complete section.
		/// </summary>
		internal byte[] getData()
		{
			if (last_section == null)
			{
				return null;
			}
			byte[] data = new byte[last_section.Length - 12];
			Array.Copy(last_section, 8, data, 0, data.Length);
			return data;
		}
	}
	class TsSectionHeader
	{
		internal int table_id_extension;
	}
}
