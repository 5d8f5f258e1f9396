/*
 * Tracks one service's PMT. Raw PMT packets are fed through a TsSection, and each time the section
 * changes, the PCR PID, service ID and elementary streams are parsed again and the PMT is
 * registered again in the owning TsProgramTable. It also keeps the last PMT and PCR packets, so
 * the table can replay them or build PCR packets for a chosen service. TsPmtStream holds one
 * elementary stream entry.
 */
using System;
using System.Collections;

namespace tsfile2u
{
	/// <summary>
	/// PMTを管理するComposite
	/// </summary>
	class TsPMT
	{
		private int service_id;
		private int pmt_pid;
		private int pcr_pid;
		private Hashtable stream_list;
		/// <summary>
		/// Section change count last parsed; a different count triggers a new parse.
		/// </summary>
		private int change_count;
		private TsSection section;
		/// <summary>
		/// Last PMT packet as received. It holds 0xFF until then, so a first byte of 0x47 means one
		/// has arrived.
		/// </summary>
		internal byte[] last_packet;
		internal long last_pcrtime;
		/// <summary>
		/// Counts the PAT version changes this object has lived through; the table drops it once
		/// the count passes 3.
		/// </summary>
		internal int no_pat_count;
		internal int ServiceId
		{
			get
			{
				return service_id;
			}
		}
		internal int PmtPid
		{
			get
			{
				return pmt_pid;
			}
		}
		internal int PcrPid
		{
			get
			{
				return pcr_pid;
			}
		}
		internal Hashtable StreamList
		{
			get
			{
				lock(this)
				{
					return stream_list;
				}
			}
		}

		/// <summary>
		/// Starts zeroed, so a first byte of 0x47 means push_pcr has run.
		/// </summary>
		internal byte[] last_pcr_packet = new byte[188];
		public TsPMT(int service_id, int pmt_pid )
		{
			this.service_id = service_id;
			this.pmt_pid= pmt_pid;
			stream_list = new Hashtable();
			section = new TsSection( pmt_pid );
			last_packet = new byte[188];
			for (int i = 0; i < last_packet.Length; i++)
				last_packet[i] = 0xFF;
		}
		/// <summary>
		/// Returns true only when a changed section was parsed. A null section or one shorter than
		/// 4 bytes is skipped, but its change count is still recorded.
		/// </summary>
		internal bool push( byte[] data, int start, TsProgramTable parent )
		{
			lock(this)
			{
			byte[] buff;
				Array.Copy( data, start, last_packet, 0, 188 );
				section.put(  data, start );
				if ( section.ChangeCount != change_count )
				{
					change_count = section.ChangeCount;

					buff = section.getData();
					if (buff == null || buff.Length < 4)
					{
						return false;
					}
					// Unregistered while the old service id, PCR PID and streams still stand.
					parent.removePmt( this );
					stream_list.Clear();
					//Program Information Section
					int ptr = 0;
					// The section data is read as starting at PCR_PID: a 13-bit PCR PID, a 12-bit
					// program_info_length, then 5-byte stream entries of type, 13-bit PID and
					// 12-bit ES info length.
					pcr_pid = ((buff[ptr]&0x1f)<<8) | buff[ptr+1];
					ptr += 2;
					// A PMT created with -1 for a 1seg PID takes its service ID from the section's
					// table_id_extension.
					if (service_id <= 0){
						service_id = section.SectionHeader.table_id_extension;
					}
					int program_info_len = ((buff[ptr]&0xF)<<8) | buff[ptr+1];
					ptr += 2 + program_info_len;

					// Program Element Loop
					while ( ptr < buff.Length )
					{
						// Stops at a cut-off entry header, or at an ES info length that runs past
						// the data, and keeps the entries already read.
						if ( ptr + 5 > buff.Length ) break;
						TsPmtStream pmt_stream = new TsPmtStream();
						pmt_stream.stream_type = buff[ptr];
						pmt_stream.elementary_pid = ((buff[ptr+1]&0x1f)<<8) | buff[ptr + 2];
						pmt_stream.es_length = ((buff[ptr+3]&0xF)<<8) | buff[ptr + 4];
						ptr += 5;
						if ( pmt_stream.es_length > buff.Length - ptr ) break;
						pmt_stream.es_raw = new byte[ pmt_stream.es_length ];
						Array.Copy( buff, ptr, pmt_stream.es_raw, 0, pmt_stream.es_length );
						ptr += pmt_stream.es_length;
						stream_list[ pmt_stream.elementary_pid ] = pmt_stream;

					}
					parent.addPmt( this );
					return true;
				}
				return false;
			}
		}
		internal void push_pcr( byte[] data, int start )
		{
			Array.Copy( data, start, last_pcr_packet, 0, 188 );
			last_pcrtime = TsPacket.getPcrtime( last_pcr_packet, 0 );
		}
		/// <summary>
		/// A PID not in the stream list maps to Reserved1.
		/// </summary>
		internal TsPacket.MPEG2StreamType getStreamType( int pid )
		{
			lock (this)
			{
				if (stream_list.ContainsKey(pid))
				{
					TsPmtStream pmt_stream = (TsPmtStream)stream_list[pid];
					if (pmt_stream != null)
					{
						return pmt_stream.StreamType;
					}
					else
					{
						return TsPacket.MPEG2StreamType.Reserved1;
					}
				}
				else
				{
					return TsPacket.MPEG2StreamType.Reserved1;
				}
			}
		}
		/// <summary>
		/// Builds a packet on the PCR PID with only a 183-byte adaptation field and the PCR and
		/// discontinuity flags. The PCR is last_pcrtime plus full_sec*1000 shifted left by 10
		/// (full_sec 2 adds 2,048,000), written big-endian in six bytes from bit 34 down.
		/// </summary>
		internal byte[] createFakePcrPacket(int full_sec)
		{
				byte[] fake = new byte[188];
				for ( int i = 0 ; i < 188 ; i ++ )
					fake[i] = 0xFF;
				fake[ 0 ] = 0x47;
				fake[ 1 ] = 0;fake[ 1 ] += (byte) (( this.pcr_pid ) >> 8);
				fake[ 2 ] = (byte)( this.pcr_pid & 0xFF );
				fake[ 3 ] = 0x20;	//adaptation fieldのみ

				fake[ 4 ] = 183;		//Adaptation長
				fake[ 5 ] = 0;							//フラグ
				fake[ 5 ] += 0x10;	//PCR_flag
				fake[ 5 ] += 0x80;	//discontinuity_indicator
				long pcr = last_pcrtime + ((full_sec * 1000L) << 10);
				fake[ 6 ] = (byte)((pcr >> 34) & 0xFF);
				fake[ 7 ] = (byte)((pcr >> 26) & 0xFF);
				fake[ 8 ] = (byte)((pcr >> 18) & 0xFF);
				fake[ 9 ] = (byte)((pcr >> 10) & 0xFF);
				fake[ 10 ] = (byte)((pcr >> 2) & 0xFF);
				fake[ 11 ] = (byte)((pcr) & 0xFF);
				return fake;
		}
	}
	class TsPmtStream
	{
		internal int stream_type;
		internal int elementary_pid;
		internal int es_length;
		internal byte[] es_raw;
		internal TsPacket.MPEG2StreamType StreamType
		{
			get
			{
				return (TsPacket.MPEG2StreamType)stream_type;
			}
		}
		public TsPmtStream()
		{
		}
	}

}
