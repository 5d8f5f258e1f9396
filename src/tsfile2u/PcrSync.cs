using System;

namespace tsfile2u
{
	/// <summary>
	/// The PCR of one PID held against the wall clock.
	/// </summary>
	class PcrSync
	{
		/// <summary>
		/// PCR at the head of the file
		/// </summary>
		internal long topPcrTime;
		/// <summary>
		/// PCR when sending started
		/// </summary>
		internal long startPcrtime;
		internal long last_pcrtime;
		/// <summary>
		/// Wall time when sending started
		/// </summary>
		DateTime start_time = DateTime.Now;

		internal void resetStartTime()
		{
			start_time = DateTime.Now;
		}

		internal void addMillisecond2StartTime( long msec )
		{
			start_time = start_time.AddMilliseconds(msec);
		}

		/// <summary>
		/// PCR time from startPcrtime to last_pcrtime
		/// </summary>
		internal long getPlayPcrMsec()
		{
			return TsPacket.pcr2msec(startPcrtime, last_pcrtime);
		}

		/// <summary>
		/// PCR time from the head of the file to last_pcrtime
		/// </summary>
		internal long getNowFileMsec()
		{
			return TsPacket.pcr2msec(topPcrTime, last_pcrtime);
		}

		/// <summary>
		/// PCR time played less wall time since the start: positive when sending early.
		/// </summary>
		internal int getGap()
		{
			return (int)(getPlayPcrMsec() - (long)(DateTime.Now - start_time).TotalMilliseconds);
		}
	}
}
