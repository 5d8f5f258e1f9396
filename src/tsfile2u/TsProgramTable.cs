/*
 * Classifies each transport packet by PID and keeps the PAT and every PMT current. pmt4service
 * maps service IDs to TsPMT objects. pmt4pid maps every PID a PMT uses (PMT, PCR and stream PIDs)
 * to a table of the services using it, so one PID can belong to several services. PAT version
 * changes add PMTs and age out old ones; PMT changes are parsed by TsPMT, which removes and
 * re-adds itself here. From the last real PAT and PMT packets it builds substitute PAT, PMT and
 * PCR packets limited to one service.
 */
using System;
using System.Collections;
using System.IO;

namespace tsfile2u
{
	/// <summary>
	/// PATとPMTを管理するComposite
	/// </summary>
	class TsProgramTable
	{
		private TsSection pat_section;
		/// <summary>
		/// Mirrors the PAT section's change count; pmt_change_count rises on every PMT parse and
		/// every PAT change.
		/// </summary>
		private int pat_change_count;
		private int pmt_change_count;
		private Hashtable pmt4service;	//TsPmtへのテーブル
		private Hashtable pmt4pid;		//TsPmtへのテーブル
		/// <summary>
		/// Last real PAT packet, in the first 188 bytes. It holds 0xFF until a PAT arrives, so its
		/// sync byte tells whether one exists.
		/// </summary>
		private byte[] last_packet;
		/// <summary>
		/// Last PAT rewritten for an outside caller; newly built PATs are compared against it.
		/// </summary>
		private byte[] last_create_packet;
		/// <summary>
		/// Continuity counter of the last real PAT; built PATs carry on from it.
		/// </summary>
		private byte fake_cc;
		internal int PatChangeCount
		{
			get
			{
				return pat_change_count;
			}
		}
		internal int PmtChangeCount
		{
			get
			{
				return pmt_change_count;
			}
		}
		internal  Hashtable ServiceList
		{
			get
			{
				return pmt4service;
			}
		}
		public TsProgramTable()
		{
			pat_section = new TsSection(0);
			pmt4service = new Hashtable();
			pmt4pid = new Hashtable();
			last_packet = new byte[320];
			last_create_packet = new byte[320];
			for (int i = 0; i < last_packet.Length; i++)
			{
				last_packet[i] = 0xFF;
				last_create_packet[i] = 0xFF;
			}
		}
		internal TsPacket.PacketType push( byte[] data, int start )
		{
			int pid = TsPacket.getPid(data,start);
			switch ( pid )
			{
				case 0x0000: //PAT
					analyzePat(data, start, this);
					return TsPacket.PacketType.PAT;		//PATはPMTよりも優先するのでここで返す
				case 0x0012: // EIT
				case 0x0026:
				case 0x0027:
					return TsPacket.PacketType.EIT;
				case 0x0014: // TOT
					return TsPacket.PacketType.TOT;
				case 0x0001: //CAT
				case 0x0010: // NIT
				case 0x0011: // SDT/BAT
				case 0x0013: // RST
				case 0x0017:
				case 0x001E: // DIT
				case 0x001F: // SIT
				case 0x0021:
				case 0x0022:
				case 0x0023: // SDTT
				case 0x0024: // BIT
				case 0x0025:
				case 0x0028:
				case 0x0029:
				case 0x002F:
					return TsPacket.PacketType.ETC;
				case 0x1FFF:	//NULL
					return TsPacket.PacketType.NULL;
				default: //PMTか?
				{
					// Any PMT registered under the PID is taken. Stream PIDs end as ETC, and PCR
					// is reported only when that PMT uses this PID as its PCR PID.
					TsPMT pmt = getPmt(pid);	//まずpid==PMT.PID検索
					//pmtがないけど1seg PMT PIDだったら新規に作る
					if (pmt==null && TsPacket.is1SegPmtPid(pid)){
						pmt = new TsPMT(-1, pid);
					}
					if ( pmt!=null){
						//サービスIDをとっておく
						int sid = pmt.ServiceId;
						if (pmt.PmtPid == pid)
						{
							if( pmt.push( data, start, this ))
							{
								pmt_change_count++;
							}
							//サービスIDが変わったら登録しなおす
							if(sid != pmt.ServiceId){
								// pmt.push has already unregistered the old id and registered the
								// new one, so this only registers the same PMT once more.
								removePmt(pmt);
								addPmt(pmt);
							}
							return TsPacket.PacketType.PMT;
						}
						if (pmt.PcrPid == pid){	//PCRだったらついでにPCR時刻をとっておく
							pmt.push_pcr(data, start);
							return TsPacket.PacketType.PCR;
						}
					}
					return TsPacket.PacketType.ETC;
				}
			}
		}
		/// <summary>
		/// PATを解析し、PMTの登録と削除を行う
		/// </summary>
		/// <param name="buff"></param>
		/// <param name="start"></param>
		/// <param name="parent"></param>
		private void analyzePat( byte[] buff, int start, TsProgramTable parent )
		{
			if ( TsPacket.getPid(buff,start) != 0 ) return;
			lock(this)	//主にPatChangeCountの為にロック
			{
				Array.Copy( buff, start, last_packet, 0, 188 );
				// Low four bits of byte 3, the continuity counter.
				fake_cc = (byte)(buff[start + 3] & 0xf);
				pat_section.put( buff, start );
				//version_number が変わっていない場合は何もしない
				if ( pat_section.ChangeCount == pat_change_count ) return;
				pat_change_count =   pat_section.ChangeCount ;
				pmt_change_count ++;
				ArrayList deleted = new ArrayList();
				//PMT_PIDの再利用で上書きされたデータがあるかもしれないので、
				//PATの変化を3回を超えて経たPMTとサービスIDが未確定のPMTは削除する
				foreach (TsPMT pmt in pmt4service.Values)
				{
					// Example: a PMT kept through four PAT changes reaches 4 and is dropped, and
					// the entry loop below then finds no PMT at its PID and creates a new one.
					// PMTs still without a service ID are dropped at once.
					pmt.no_pat_count++;
					if (pmt.no_pat_count > 3 || pmt.ServiceId == -1)
					{
						deleted.Add(pmt);
					}
				}
				// Copied out first because removePmt changes pmt4service.
				TsPMT[] list = (TsPMT[])deleted.ToArray(typeof(TsPMT));
				foreach(TsPMT pmt in list){
					parent.removePmt(pmt);
				}

					byte[] data = pat_section.getData();
					// Entries are 4 bytes: a 16-bit program number and a 13-bit PMT PID, and
					// program number 0 is skipped. Example: 12 bytes give entries at 0, 4 and 8.
					for ( int i = 0; i <= data.Length-4; i += 4)
					{
						int sid = (data[i]<<8) | data[i+1];
						// 以下からはdata[i..i+3]が一つのservice情報
						if ( sid > 0)
						{
							int pmt_pid = ((data[i+2]&0x1F)<<8) | data[i+3];
							//すでにそこにあれば前のものを引き継ぐ
							TsPMT pmt = getPmt(pmt_pid);
							if (pmt==null){
								pmt = new TsPMT(sid, pmt_pid );
							}
							addPmt(pmt);
						}
					}
			}
		}
		internal bool isPcrPid(int pid)
		{
			TsPMT pmt = getPmt( pid );
			if ( pmt == null || pmt.PcrPid != pid ) return false;
			return true;
		}
		/// <summary>
		/// Returns a PAT followed by PMT packets, each written as packet_size bytes. With service 0
		/// and no 1seg PMT, the last real PAT passes through. Otherwise a PAT listing only the 1seg
		/// PMT, or else the given service, is built and padded with 0xFF, and the last real PAT is
		/// used when no PMT is found. Service 0 adds every received PMT, other IDs only the chosen
		/// one, and -2 or less adds none.
		/// </summary>
		internal byte[] createFakePacket( int service_id, int packet_size ){
			byte[] fake = null;
			MemoryStream ms = new MemoryStream();
			TsPMT pmt = getPmt4Service(-1);
			//PATを作成
			if (service_id == 0 && pmt == null && last_packet[0]==0x47){
				//サービス指定なし、1セグのPMTなし、直前のPATが正常ならそのまま送信
			}else{
				if(pmt == null){
					pmt = getPmt4Service( service_id );
				}
				if (pmt!=null){
					fake = createFakePatPacket( pmt );
					ms.Write( fake, 0, fake.Length );
					for ( int i = fake.Length; i < packet_size; i ++ )
						ms.WriteByte( 0xff );
				}
			}
			if ( fake == null )
				ms.Write( last_packet, 0, packet_size );
			//各サービスのPMTを追加
			if(service_id>-2){
				foreach (TsPMT pmtx in pmt4service.Values)
				{
					if (service_id==0 || (pmt!=null && pmt.ServiceId==pmtx.ServiceId)){
						if ( pmtx.last_packet[0] == 0x47 ){
							ms.Write( pmtx.last_packet, 0, packet_size );
						}
					}
				}
			}
			return ms.ToArray();
		}
		private byte[] createFakePatPacket( TsPMT pmt )
		{
			// Continuity counter goes one past the previous PAT's. TS ID, version and section
			// numbers come from the last real PAT when there is one.
			fake_cc++;
			byte[] buff = new byte[188];
			for ( int i = 0 ; i < 12 ; i ++ )
				buff[i] = 0;
			for ( int i = 12 ; i < 188 ; i ++ )
				buff[i] = 0xFF;

			buff[ 0 ] = 0x47;
			buff[ 1 ] |= 0x40;	//payload_unit_start_indicator
			buff[ 3 ] |= (byte)(0x10 | fake_cc & 0x0f );	//payloadのみ + continuity_counter
			int index = TsPacket.getSectionStartIndex(buff,0);
			if ( TsPacket.getPayloadUnitStartIndicator( buff, 0 ))
				index += buff[index] + 1;
			buff[ index ] = 0;	//PAT
			buff[ index + 1 ] = 176;
			if (last_packet[0] == 0x47){
				//前回のPATからトランスポートストリーム識別、バージョン番号、セクション番号を引き継ぐ
				int last_index = TsPacket.getSectionStartIndex( last_packet, 0 );
				if ( TsPacket.getPayloadUnitStartIndicator( last_packet, 0 ))
					last_index += last_packet[last_index] + 1;
				buff[ index + 3 ] = last_packet[last_index + 3];
				buff[ index + 4 ] = last_packet[last_index + 4];
				buff[ index + 5 ] = last_packet[last_index + 5];
				buff[ index + 6 ] = last_packet[last_index + 6];
				buff[ index + 7 ] = last_packet[last_index + 7];
			}else{
				buff[ index + 3 ] = 0x7f; //トランスポートストリーム識別
				buff[ index + 4 ] = 0xe4;
				buff[ index + 5 ] = 0xc0;
				buff[ index + 6 ] = 0; //セクション番号
				buff[ index + 7 ] = 0; //最終セクション番号
			}
			rewritePAT( ref buff, 0, pmt, true );
			// If the result matches the last externally rewritten PAT in continuity counter and
			// bytes 4 to 187, that stored array is returned instead.
			if ((buff[3]&0xf)==(last_create_packet[3]&0xf) && CommonMethod.memcmp(buff,4,last_create_packet,4,184)==0){
				buff = this.last_create_packet;
			}
		   return buff;
		}
		internal void rewritePAT( ref byte[] data, int start, TsPMT pmt, bool from_create )
		{
			rewritePAT( ref data, start, pmt.ServiceId, pmt.PmtPid, from_create );
		}
		/// <summary>
		/// PATを指定したサービスだけのものに書き換える
		/// </summary>
		/// <param name="data"></param>
		/// <param name="start"></param>
		/// <param name="service"></param>
		/// <param name="pmt_pid"></param>
		internal void rewritePAT( ref byte[] data, int start, int service, int pmt_pid, bool from_create )
		{
			//データの長さ
			int i = (20-3);
			// index ends on the table_id byte, after the pointer field when a section starts in
			// this packet.
			int index = TsPacket.getSectionStartIndex(data,start);
			if ( TsPacket.getPayloadUnitStartIndicator( data, start ))
				index += data[index] + 1;
			// Everything after the new section is set to 0xFF before the fields are written.
			for ( int ii = index + i; ii < start + 188; ii ++ )
				data[ ii ] = 0xFF;

			// section_length 17 = 5 bytes of TS ID, version and section numbers + two 4-byte
			// entries + 4-byte CRC; the CRC covers the 16 bytes from table_id to the end of the
			// second entry.
			data[ index + 1 ] = (byte) (( data[ index + 1 ] & 0xF0 ) | ( i >> 8 ));
			data[ index + 2 ] = (byte) ( i & 0xFF );
			data[ index + 8 ] = 0;
			// The first entry maps program 0 to PID 0x10 with reserved bits set; the second maps
			// the service to its PMT PID.
			data[ index + 9 ] = 0;		//program_number=0 (NIT)
			data[ index + 10 ] = 0xE0;
			data[ index + 11 ] = 0x10;
			data[ index + 12 ] = (byte)(( service & 0xFF00 ) >> 8 );
			data[ index + 13 ] = (byte)( service & 0xFF );
			data[ index + 14 ] = (byte)(( pmt_pid & 0xFF00 ) >> 8 | 0xE0 );//pmt
			data[ index + 15 ] = (byte)( pmt_pid & 0xFF );
			uint crc = CommonMethod.crc32(data,index, i-1);
			data[ index + 16 ] = (byte)( crc >> 24 & 0xFF ); //crc
			data[ index + 17 ] = (byte)( crc >> 16 & 0xFF );
			data[ index + 18 ] = (byte)( crc >> 8 & 0xFF );
			data[ index + 19 ] = (byte)( crc & 0xFF );
			// Only PATs rewritten by outside callers are stored in last_create_packet.
			if (!from_create){
				Array.Copy( data, last_create_packet, 188 );
			}
		}
		/// <summary>
		/// Builds one PCR packet, advanced by full_sec, for each chosen PMT that has received a
		/// PCR; service 0 takes all of them.
		/// </summary>
		internal byte[] createFakePcrPackets( int service_id, int packet_size, int full_sec ){
			MemoryStream ms = new MemoryStream();
			TsPMT pmt = getPmt4Service(-1);
			if(pmt == null){
				pmt = getPmt4Service( service_id );
			}
			foreach (TsPMT pmtx in pmt4service.Values){
				if (service_id==0 || (pmt!=null && pmt.ServiceId==pmtx.ServiceId)){
					if ( pmtx.last_pcr_packet[0] == 0x47 ){
						ms.Write( pmtx.createFakePcrPacket(full_sec), 0, packet_size );
					}
				}
			}
			return ms.ToArray();
		}
		/// <summary>
		/// Returns whichever service the PID's Hashtable enumerates first, so when several services
		/// share a PID the choice is not fixed.
		/// </summary>
		internal TsPMT getPmt( int pid)
		{
				lock(this){
					Hashtable list = getPmtList(pid);
					if ( list == null || list.Count == 0 ) return null;
					foreach (TsPMT pmt in list.Values )
						return pmt;
					return null;
				}
		}
		internal Hashtable getPmtList( int pid)
		{
				lock(this){
					if(pmt4pid.ContainsKey(pid)){
						return (Hashtable)pmt4pid[pid];
					}else{
						return null;
					}

				}
		}
		/// <summary>
		/// A negative ID returns the first PMT on a 1seg PMT PID; a non-negative ID returns null
		/// when it is not registered.
		/// </summary>
		internal TsPMT getPmt4Service( int service_id )
		{
			if(service_id >= 0){
				return (TsPMT)pmt4service[service_id];
			}else{
				foreach (TsPMT pmt in pmt4service.Values){
					if (TsPacket.is1SegPmtPid(pmt.PmtPid)){
						return pmt;
					}
				}
				return null;
			}
		}
		/// <summary>
		/// Entries are keyed by service ID, so adding a PMT again overwrites its entries instead of
		/// duplicating them.
		/// </summary>
		internal void addPmt( TsPMT pmt )
		{
			lock(this){
					pmt4service[ pmt.ServiceId ] = pmt;
					//PMT自体に当たるPMT_PIDと、
					//PCRを取れるPCR_PIDでもPMTにアクセスできるように
					addPmt4Pid(pmt.PmtPid, pmt);
					addPmt4Pid(pmt.PcrPid, pmt);
					//各streamのPIDにも登録
					foreach (TsPmtStream tsps in pmt.StreamList.Values){
						addPmt4Pid(tsps.elementary_pid, pmt);
					}
			}
		}
		private void addPmt4Pid(int pid, TsPMT pmt)
		{
			// PID 0 is skipped. A PMT not yet parsed has PCR PID 0, so only its PMT PID is
			// registered.
			if (pid==0)
				return;
				lock(this){
					Hashtable ht = getPmtList(pid);
					if (ht==null) ht = new Hashtable();
					ht[pmt.ServiceId] = pmt;
					pmt4pid[pid] = ht;
				}
		}
		/// <summary>
		/// Works from the PMT's current fields, so it must run before those fields change; inner
		/// tables left empty stay in pmt4pid.
		/// </summary>
		internal void removePmt( TsPMT pmt )
		{
			lock(this){
				pmt4service.Remove( pmt.ServiceId );
				//登録の逆繰り
				ArrayList pids = new ArrayList( pmt.StreamList.Keys );
				pids.Add( pmt.PmtPid );
				pids.Add( pmt.PcrPid );
				foreach (int pid in pids){
					Hashtable ht = getPmtList(pid);
					if (ht!=null)ht.Remove(pmt.ServiceId);
				}
			}
		}
	}
}
