/*
 * Splits a transport stream recording into several files while it is written. Each packet is
 * classified by a private TsProgramTable. PAT and PMT packets are checked for a change in the set
 * of service IDs, PCR packets for jumps in a shared millisecond clock, and TOT packets for jumps,
 * reversals or drift against that clock. Packets are staged in divide_buffer and passed to the
 * base writer whenever a control packet arrives or the buffer fills. On a split the buffer goes to
 * the current file, the base's clear moves on to a new file, and all analysis state is rebuilt;
 * setFilename must run before push because it creates that state.
 */
using System;
using System.Collections;
using System.IO;

namespace TsDivide
{
	/// <summary>
	/// Composite
	/// </summary>
	/// <remarks>tsfile2u</remarks>
	class TsFileDivideWriter : tsfile2u.TsFileWriter
	{
		/// <summary>
		/// Log lines: each output file name, followed by the reasons that file was closed, because
		/// a split logs its reason before resetAnalyzeData adds the next name.
		/// </summary>
		ArrayList aryLog;
		/// <summary>
		/// Previous TOT time. A reset sets it a year ahead of now so the first TOT afterwards can
		/// be recognised and adopted.
		/// </summary>
		DateTime last_tot;
		tsfile2u.TsProgramTable pat;
		/// <summary>
		/// Sorted, comma-joined service IDs last registered. It is null after a reset, and while it
		/// is null the service check compares nothing.
		/// </summary>
		string last_pat_service;
		byte[] divide_buffer;
		int divide_buffer_pos;
		/// <summary>
		/// Every service ID registered since the last reset, as a string key, mapped to its TsPMT.
		/// </summary>
		Hashtable hshLastServices;
		int divide_count = 0;
		/// <summary>
		/// Set once a PAT has been seen since the last reset; only before that can a PAT that
		/// merely adds services avoid a split.
		/// </summary>
		bool has_pat = false;
		/// <summary>
		/// The log list must exist before resetAnalyzeData, which appends the current file name to
		/// it, and base.setFilename runs first so that name is the chosen path.
		/// </summary>
		internal override void setFilename(string file)
		{
			aryLog = new ArrayList();
			base.setFilename(file);
			resetAnalyzeData();
		}
		/// <summary>
		/// Called at the start and after each split, so the packet that caused the split is seen
		/// afresh: last_pat_service is null, no PID has a PCR and last_tot lies in the future, so
		/// no check can split on that packet again.
		/// </summary>
		private void resetAnalyzeData()
		{
			this.pat = new tsfile2u.TsProgramTable();
			// One slot for each 13-bit PID value.
			for (int i = 0; i < 0x2000; i++)
			{
				last_pcr[i] = -1;
				start_pcr[i] = -1;
				start_pcr_msec[i] = 0;
			}
			this.last_tot = DateTime.Now.AddYears(1);
			last_tot_msec = -1;
			divide_buffer = new byte[188*10000];
			divide_buffer_pos = 0;
			now_msec = 0;

			aryLog.Add(Path.GetFileName(getFilename()));
			has_pat = false;
			last_pat_service = null;
			hshLastServices = new Hashtable();
		}
		/// <summary>
		/// Per PID: the first PCR seen, the shared millisecond time at that moment, and the latest
		/// PCR; -1 marks a PID with no PCR yet.
		/// </summary>
		long[] start_pcr = new long[0x2000];
		long[] start_pcr_msec = new long[0x2000];
		long[] last_pcr = new long[0x2000];
		/// <summary>
		/// Millisecond timeline shared by all PCR PIDs and set by whichever PCR PID arrived last.
		/// </summary>
		long now_msec = -1;
		long last_tot_msec = -1;
		/// <summary>
		/// Switches set by setDivideRule. A PCR reversal, a TOT reversal and TOT/PCR drift split
		/// whatever these are set to.
		/// </summary>
		bool DivideService = true;
		bool DividePcr = true;
		bool DivideTot = true;
		internal TsFileDivideWriter()
		{
		}
		/// <summary>
		/// Walks the data one packet_size step at a time and always returns size as consumed.
		/// </summary>
		internal override int push(byte[] data, int offset, int size)
		{
			int end = offset + size;
			int start = offset;
			while (start < end)
			{
				bool DoDivide = false;
				bool DoFlush = true;
				//パケットの種類と、分割条件を検索する
				tsfile2u.TsPacket.PacketType type = pat.push(data, start);
				switch (type)
				{
					case tsfile2u.TsPacket.PacketType.PAT:
					case tsfile2u.TsPacket.PacketType.PMT:
						if (DivideService)
						{
							// When no services are registered yet, nothing is compared; the
							// table's services are only recorded.
							if (last_pat_service != null)
							{
									// A fresh table fed only this packet gives the services this
									// packet alone announces, apart from the accumulated table.
									tsfile2u.TsProgramTable tempPat = new tsfile2u.TsProgramTable();
									tempPat.push(data, start);
									if (tempPat.ServiceList.Count > 0)
									{
										string current_pat = hashKey2string(tempPat.ServiceList);
										if (current_pat != last_pat_service)
										{
											DoDivide = true;
											//PATの場合
											if (type == tsfile2u.TsPacket.PacketType.PAT)
											{
												// Example: only service 1024 is known and no PAT has
												// been seen yet. A PAT listing 1024 and 1025 adds
												// 1025 to the known set, and since 1024 is still
												// there no split is made.
												if (hshLastServices.Count == 1 && has_pat == false)
												{
													string last = last_pat_service;
													// The writer's table has already taken this packet
													// in pat.push, so the services recorded here include
													// it.
													entryServices(tempPat);
													if (hshLastServices.ContainsKey(last) == true)
													{
														//前回のサービスを含むならしない
														DoDivide = false;
													}
												}
											}
											else
											{
												//追加でやってきた1セグのpmtで、サービスが既知ならしない
												if (tsfile2u.TsPacket.is1SegPmtPid(tsfile2u.TsPacket.getPid(data, start)) && hshLastServices.ContainsKey(current_pat))
												{
													DoDivide = false;
												}
											}
											if (DoDivide == true)
											{
												aryLog.Add("\tサービスが変化したので分割します。\r\n\t" + last_pat_service + " => " + current_pat);
											}
										}
									}
							}
							else
							{
								entryServices(pat);
							}
							if(tsfile2u.TsPacket.PacketType.PAT == type)
							{
								has_pat = true;
							}
						}
						break;
					case tsfile2u.TsPacket.PacketType.PCR:
						// Only a positive value counts as a PCR; other packets on a PCR PID are
						// neither checked nor flushed.
						long pcr = tsfile2u.TsPacket.getPcrtime(data, start);
						if (pcr > 0)
						{
							int pid = tsfile2u.TsPacket.getPid(data, start);
							if ( last_pcr[pid] >= 0 )
							{
								long backup = now_msec;
								// The PID's time since its own first PCR is added to the shared
								// time at that first PCR, so a PID that starts later continues the
								// same timeline.
								now_msec = tsfile2u.TsPacket.pcr2msec(start_pcr[pid], pcr) + start_pcr_msec[pid];
								// Example: now_msec goes from 10000 to 130000, a 120 s gap, which
								// splits if DividePcr is on; a gap of 86400 s or more is logged as
								// a reversal and always splits.
								if ( now_msec - backup > 60000 )
								{
									int diff = (int)(now_msec - backup) / 1000;
									if (diff < 86400)
									{
										if (DividePcr)
										{
											aryLog.Add("\tPCRが" + diff + "秒飛んだので分割します。\r\n\t" +
												"PID=" + pid + "  " + last_pcr[pid] + " => " + pcr);
											DoDivide = true;
										}
									}
									else
									{
										aryLog.Add("\tPCRが逆転したので分割します。\r\n\t" +
											"PID=" + pid + "  " + last_pcr[pid] + " => " + pcr);
										DoDivide = true;
									}
								}
							}
							else
							{
								start_pcr[pid] = pcr;
								start_pcr_msec[pid] = now_msec;
							}
							last_pcr[pid] = pcr;
						}
						else
						{
							DoFlush = false;
						}
						break;
					case tsfile2u.TsPacket.PacketType.TOT:
						DateTime now;
						if (tsfile2u.TsPacket.getTotDatetime(data, start, out now))
						{
							// After a reset last_tot lies in the future, so the first TOT becomes
							// the reference and passes the checks below.
							if(last_tot>DateTime.Now){
								last_tot = now;
							}
							if (last_tot_msec < 0)
							{
								last_tot_msec = now_msec;
							}
							if (last_tot > now)
							{
								aryLog.Add("\tTOTの時間が逆転したので分割します。\r\n"
									+ last_tot.ToString("\tyyyy/MM/dd HH:mm:ss") + " => " + now.ToString("yyyy/MM/dd HH:mm:ss"));

								DoDivide = true;
							}
							else if (last_tot.AddMinutes(5) < now)
							{
								if (DivideTot)
								{
									TimeSpan diff = now - last_tot;
									aryLog.Add("\tTOTが" + ((int)diff.TotalMinutes) + "分飛んだので分割します。\r\n"
										+ last_tot.ToString("\tyyyy/MM/dd HH:mm:ss") + " => " + now.ToString("yyyy/MM/dd HH:mm:ss"));

									DoDivide = true;
								}
							}
							else if (last_tot_msec >= 0)
							{
								// Example: last_tot is 12:00:00 at now_msec 0 and now_msec is now
								// 120000, so the PCR-projected time is 12:02:00. A TOT of 12:00:30
								// is 90 s off, more than the one minute allowed, and splits.
								DateTime pcr_add = last_tot.AddMilliseconds(now_msec - last_tot_msec);
								if (now < pcr_add.AddMinutes(-1) || pcr_add.AddMinutes(1) < now)
								{
									TimeSpan diff = pcr_add - now;
									int abs = Math.Abs((int)diff.TotalSeconds);
									aryLog.Add("\tTOTとPCRの時間の進みに" + abs + "秒の誤差が発生したので分割します。");
									DoDivide = true;
								}
							}
							//直近を使って判定を行う
							last_tot = now;
							last_tot_msec = now_msec;
						}
						break;
					default:
						DoFlush = false;
						break;
				}
				//分割の有無
				if (DoDivide)
				{
					// The buffered packets still go to the old file. A split does not advance
					// start, so the same packet is handled again under fresh analysis data.
					base.push(divide_buffer, 0, divide_buffer_pos);
					divide_buffer_pos = 0;
					clear();
					resetAnalyzeData();
					divide_count++;
				}
				else
				{
					try
					{
						Array.Copy(data, start, divide_buffer, divide_buffer_pos, packet_size);
					}catch(Exception ex){
						   tsfile2u.CommonLog.write_debug("", ex);
					}
					start += packet_size;
					divide_buffer_pos += packet_size;
					// PAT, PMT and TOT packets and PCR packets with a positive PCR keep DoFlush.
					// All others stay in the buffer until one of those arrives or the next packet
					// would not fit.
					if (DoFlush || divide_buffer_pos + packet_size > divide_buffer.Length)
					{
						//バッファが一杯になったか、PAT、PMT、PCR、TOTだったらバッファを吐く
						base.push(divide_buffer, 0, divide_buffer_pos);
						divide_buffer_pos = 0;
					}
				}
			}
			return size;
		}
		/// <summary>
		/// Copies the services of the writer's own table into the known set and rebuilds
		/// last_pat_service from it. The argument only decides whether anything is done.
		/// </summary>
		private void entryServices(tsfile2u.TsProgramTable pat)
		{
			if (pat.ServiceList.Count > 0)
			{
				foreach (tsfile2u.TsPMT pmt in this.pat.ServiceList.Values)
				{
					hshLastServices["" + pmt.ServiceId] = pmt;
				}
				last_pat_service = hashKey2string(this.pat.ServiceList);
			}
		}
		/// <summary>
		/// Writes out whatever is still staged before the base closes the file.
		/// </summary>
		internal override bool close()
		{
			if (divide_buffer_pos > 0)
			{
				base.push(divide_buffer, 0, divide_buffer_pos);
				divide_buffer_pos = 0;
			}
			return base.close();
		}
		internal string[] getDivideLog()
		{
			return (string[])aryLog.ToArray(typeof(string));
		}
		internal int getDivideCount()
		{
			return divide_count;
		}
		/// <summary>
		/// Example: keys 1025 and 1024 give "1024,1025". Keys are ordered as strings, so 9 and 10
		/// give "10,9".
		/// </summary>
		private string hashKey2string(Hashtable hsh)
		{
			string[] keys = new string[hsh.Keys.Count];
			int i = 0;
			foreach (object sid in hsh.Keys)
			{
				keys[i] = sid.ToString();
				i += 1;
			}
			Array.Sort(keys);
			return String.Join(",", keys);
		}
		internal void setDivideRule(bool DivideService, bool DividePcr, bool DivideTot)
		{
			this.DivideService = DivideService;
			this.DividePcr = DividePcr;
			this.DivideTot = DivideTot;
		}
	}
}
