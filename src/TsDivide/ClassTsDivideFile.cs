/*
 * Rates each .ts file for how likely it is to be split into mixed-up pieces. ClassTsDivideFile
 * opens the file once with TsDivideReader unless analysis is turned off. It compares the PCR-based
 * duration, the service IDs found near the head and the tail, and the TOT clock times found there,
 * and the result is a SHUFFLE_LEVEL. getData turns the same reader results and that level into
 * eight strings for one list row. TsDivideReader extends TsFileReader and scans at most forty
 * fixed-size chunks forward from the start and backward from the end. It keeps the first PAT
 * service list and TOT on each side, plus the PCR offsets that shift each TOT to the file's start
 * or end.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

using tsfile2u;

namespace TsDivide
{
    /// <summary>
    /// 解析する/しない * 解析のレベル 
    /// </summary>
    enum SHUFFLE_LEVEL
    {
        /// <summary>
        /// The numbers are not ordered by severity (Lv9_TIME_REVERSE is 8, below Lv3_NO_GET_TIME at
        /// 16). getData groups them into a low, medium or high rating, and LvX gives an empty
        /// rating.
        /// </summary>
        LvX_NO_TS_FILE = -1,
        Lv0_OK = 0,/*PCR分析成功*/    
        Lv1_CHANGE_PAT = 1,
        Lv2_TIME_JUMP = 2,
        Lv3_PAT_CHANGE_AND_JUMP = 4,/* Lv1+Lv2 */
        Lv3_NO_GET_TIME = 16,
        Lv5_PAT_CHANGE_AND_NOTIME = 0x40,/* Lv1 + 時刻取得不可 */
        Lv9_TIME_REVERSE = 8,/* 時間逆転！！ */
        Lv9_TIME_PARADOX = 0x20,/* おかしな時間の逆転 */
    }

    /// <summary>
    /// Holds one file's path, its analysis result and the reader that produced it. All work happens
    /// in the constructor, and getData and the properties only read the stored state.
    /// </summary>
    class ClassTsDivideFile
    {
        /// <summary>
        /// Stays null when the path did not exist at construction, and then FileName and FullName
        /// return null and FileLength returns 0.
        /// </summary>
        FileInfo fInfo = null;
        /// <summary>
        /// Only created when analysis ran on a .ts file. getData treats a null reader like
        /// no_analyze and fills only the first three columns.
        /// </summary>
        TsDivideReader reader = null;
        /// <summary>
        /// When true, analyze stops after the extension check, so an existing .ts file keeps Lv0_OK
        /// without being read.
        /// </summary>
        bool no_analyze = false;
        object objLock = new object();
        /// <summary>
        /// Starts at LvX so that a missing file, whose constructor skips analyze, reports "not a TS
        /// file" without further work.
        /// </summary>
        SHUFFLE_LEVEL shuffle_level = SHUFFLE_LEVEL.LvX_NO_TS_FILE;

        /// <summary>
        /// Nonexistent paths leave every field at its default, so the object still answers getData
        /// with a null path, a null name and size 0.
        /// </summary>
        internal ClassTsDivideFile(string filePath, bool no_analyze)
        {
            if (File.Exists(filePath))
            {
                this.fInfo = new FileInfo(filePath); 
                this.no_analyze = no_analyze;

                analyze();
            }
        }

        /// <summary>
        /// ファイルの解析
        /// </summary>
        /// <returns></returns>
        private bool analyze()
        {
            // Builds the level in a fixed order where later checks overwrite earlier ones: PAT
            // change first, then missing PCR time, then the TOT comparison. A head/tail service
            // change followed by reversed TOTs therefore ends as Lv9_TIME_REVERSE, not Lv1.
            // Returns false with LvX for a non-.ts name, an exception, or a file with no PCR time
            // that the reader does not accept as TS. Otherwise it returns true.
            try
            {
                lock (objLock)
                {
                    // Reset first so a repeat call under the lock starts from a clean value rather
                    // than an earlier result.
                    shuffle_level = SHUFFLE_LEVEL.Lv0_OK;

                    // The comparison is exact and case-sensitive, so "rec.TS" is rated LvX and
                    // never read.
                    if (Path.GetExtension(FileName) != ".ts")
                    {
                        shuffle_level = SHUFFLE_LEVEL.LvX_NO_TS_FILE;

                        return false;
                    }
                    else
                    {
                        if (!no_analyze)
                        {
                            //==================
                            //  正しく開けるか どうかのテスト 
                            int pcrsec = -1;
                            try
                            {
                                reader = new TsDivideReader();
                                reader.setFilename(fInfo.FullName);
                                pcrsec = reader.getFullSec();
                            }
                            catch (Exception e)
                            {
                                CommonLog.write_debug("ファイル読み込み失敗？", e);
                            }
                            // closeFile stops the read thread and closes the stream. It does not
                            // touch the TOT fields or service tables that TsDivideReader filled,
                            // so the checks below still see them.
                            reader.closeFile();

                            //==================
                            //  問題が無いレベル

                            shuffle_level = SHUFFLE_LEVEL.Lv0_OK;
                            int full_sec = reader.getFullSec();

                            // Both strings are sorted, comma-joined service IDs, so any difference
                            // in the set of services means the PAT changed between head and tail.
                            // For example "1024,1032" against "1024" gives Lv1.
                            if (reader.getTopService() != reader.getTailService())
                            {
                                shuffle_level = SHUFFLE_LEVEL.Lv1_CHANGE_PAT;
                                // A PAT change with only one side's TOT, or with a negative
                                // duration, is raised to Lv5, which has the "high" rating.
                                if ((reader.hasEndTOT() != reader.hasStartTOT())
                                    || full_sec < 0)
                                {
                                    shuffle_level = SHUFFLE_LEVEL.Lv5_PAT_CHANGE_AND_NOTIME;
                                }
                            }

                            // Lv5 is left alone, but any other level, including Lv1, becomes
                            // Lv3_NO_GET_TIME when no PCR duration was obtained.
                            if (pcrsec <= 0 && shuffle_level != SHUFFLE_LEVEL.Lv5_PAT_CHANGE_AND_NOTIME)
                            {
                                shuffle_level = SHUFFLE_LEVEL.Lv3_NO_GET_TIME;
                            }

                            // This runs last, so with both TOTs present it can replace any level
                            // set above.
                            if (reader.hasStartTOT()
                                && reader.hasEndTOT())
                            {
                                // 時刻情報が出てきて
                                DateTime endTime = reader.getEndTOT();            // 終了時分秒
                                DateTime startTime = reader.getStartTOT();  // 開始時分秒

                                if (startTime > endTime)
                                {
                                    shuffle_level = SHUFFLE_LEVEL.Lv9_TIME_REVERSE;
                                }
                                else
                                {
                                    // Example: start 20:00:00 and end 20:30:00 give 1800 s. With
                                    // full_sec 1700 the gap is 100 s, which is over 60, so the
                                    // level becomes Lv9_TIME_PARADOX. With full_sec 1780 the
                                    // earlier level stays.
                                    TimeSpan ts = endTime - startTime;    // 総点時間
                                    if (ts.TotalSeconds > full_sec + 60
                                        || ts.TotalSeconds < full_sec - 60)
                                    {
                                        //１分以上の差がある？
                                        shuffle_level = SHUFFLE_LEVEL.Lv9_TIME_PARADOX;
                                    }
                                }
                            }

                            // With no PCR time, the file still counts as loaded if the reader's
                            // isTsFile flag is set. If not, it is rated LvX and the call reports
                            // failure.
                            if( pcrsec <= 0)
                            {
                                if (reader.isTsFile)
                                {
                                    return true;
                                }
                                else
                                {
                                    shuffle_level = SHUFFLE_LEVEL.LvX_NO_TS_FILE;

                                    return false;
                                }
                            }
                        }

                        // Also reached for no_analyze, which is how such .ts files keep Lv0_OK.
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception outside the inner try, including from the reader queries above,
                // marks the file as not usable.
                CommonLog.write_debug("ファイル時間取得失敗",e);

                shuffle_level = SHUFFLE_LEVEL.LvX_NO_TS_FILE;

                return false;
            }
        }

        /// <summary>
        /// Column layout: 0 path, 1 name, 2 size, 3 TOT range, 4 duration, 5 head services, 6 tail
        /// services, 7 rating. Entries 3 to 7 stay null when analysis was skipped or no reader
        /// exists.
        /// </summary>
        internal string[] getData()
        {
            string[] retItems = new string[8];

            retItems[0] = this.FullName;                                // パス
            retItems[1] = this.FileName;                                // ファイル名   
            // Right-aligns the size in 14 characters with digit grouping. For example 1234567
            // becomes "     1,234,567" where the culture uses commas.
            retItems[2] = String.Format("{0,14:N0}", this.FileLength);  // ファイルサイズ
            
            // 解析しないなら、ここでおしまい 
            // (no reader either when the file is missing or not a .ts file)
            if (no_analyze || reader == null)
            {
                return retItems;
            }

            int sec = reader.getFullSec();              // 総複合化時間

            // Each clock time comes from getStartTOT or getEndTOT, which already shift the raw TOT
            // by the PCR offsets the reader measured. A side with no TOT is shown as question
            // marks.
            if (reader.hasStartTOT() && reader.hasEndTOT())
            {
                // 時刻情報が出てきて
                DateTime endTime = reader.getEndTOT();            // 終了時分秒
                DateTime startTime = reader.getStartTOT();  // 開始時分秒

                retItems[3] = startTime.ToString("yyyy/MM/dd HH:mm:ss") +
                    " - " + endTime.ToString("yyyy/MM/dd HH:mm:ss");    // 時分秒
            }
            else if (reader.hasStartTOT())
            {
                DateTime startTime = reader.getStartTOT();  // 開始時分秒

                retItems[3] = startTime.ToString("yyyy/MM/dd HH:mm:ss") + " - ????/??/?? ??:??:??";
            }
            else if (reader.hasEndTOT())
            {
                DateTime endTime = reader.getEndTOT();            // 終了時分秒

                retItems[3] = "????/??/?? ??:??:??" + " - " + endTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
            {
                retItems[3] = "TOT取得失敗";   // 開始時分秒
            }

            // Zero or a negative value counts as no PCR duration and shows the failure text
            // instead.
            if (sec > 0)
            {
                retItems[4] = CommonMethod.sec2time(sec); // 総点時間
            }
            else
            {
                retItems[4] = "PCR算出失敗";   // 総点時間
            }

            retItems[5] = reader.getTopService();
            retItems[6] = reader.getTailService();
            // Lv2 and Lv3_PAT_CHANGE_AND_JUMP are never assigned by analyze but are still mapped
            // to "medium". LvX clears the rating column.
            switch (shuffle_level)
            {
                case SHUFFLE_LEVEL.Lv0_OK:
                    retItems[7] = "低";
                    break;
                case SHUFFLE_LEVEL.Lv1_CHANGE_PAT:
                case SHUFFLE_LEVEL.Lv2_TIME_JUMP:
                case SHUFFLE_LEVEL.Lv3_PAT_CHANGE_AND_JUMP:
                case SHUFFLE_LEVEL.Lv3_NO_GET_TIME:
                    retItems[7] = "中";
                    break;
                case SHUFFLE_LEVEL.Lv9_TIME_REVERSE:
                case SHUFFLE_LEVEL.Lv9_TIME_PARADOX:
                case SHUFFLE_LEVEL.Lv5_PAT_CHANGE_AND_NOTIME:
                    retItems[7] = "高";
                    break;
                case SHUFFLE_LEVEL.LvX_NO_TS_FILE:
                    retItems[7] = "";
                    break;
            }

            return retItems;
        }

        /// <summary>
        ///  解析結果のレベル
        /// </summary>
        internal SHUFFLE_LEVEL ShuffleLevel
        {
            get
            {
                return this.shuffle_level;
            }
        }

        /// <summary>
        /// null when the path did not exist, since fInfo was never set.
        /// </summary>
        internal string FileName
        {
            get
            {
                if (fInfo != null)
                {
                    return this.fInfo.Name;
                }
                return null;
            }
        }

        internal string FullName
        {
            get
            {
                if (fInfo != null)
                {
                    return this.fInfo.FullName;
                }
                return null;
            }
        }

        /// <summary>
        /// 0 for a missing file. This is the length read when the FileInfo was created, not a fresh
        /// one.
        /// </summary>
        internal long FileLength
        {
            get
            {
                if (fInfo != null)
                {
                    return fInfo.Length;
                }
                return 0;
            }
        }
    }

    /// <summary>
    /// Reads only the head and tail of a file to measure duration, services and TOT times. It
    /// disables the base class's timed sending.
    /// </summary>
    class TsDivideReader : TsFileReader
    {
        /// <summary>
        /// Whole seconds from the first head PCR to the last PCR seen before the first TOT. -1
        /// means no TOT was found, which hasStartTOT tests.
        /// </summary>
        protected long top_tot_sec = -1;
        protected DateTime top_tot_datetime;
        /// <summary>
        /// Seconds from the file's first PCR to its last PCR, stored only once a tail TOT is paired
        /// with PCR data. -1 means none, which hasEndTOT tests.
        /// </summary>
        protected long tail_tot_sec = -1;
        protected DateTime tail_tot_datetime;
        /// <summary>
        /// Seconds from the PCR near the last TOT to the file's final PCR, added to that TOT by
        /// getEndTOT.
        /// </summary>
        protected long tail_tot_back_sec = -1;
        /// <summary>
        /// Filled from the first PAT met in the head scan, or in the finally block if none was met.
        /// It is never refilled once non-empty.
        /// </summary>
        protected Hashtable hshTopPat = new Hashtable();    // サービスIDリスト
        protected Hashtable hshTailPat = new Hashtable();    // サービスIDリスト

        /// <summary>
        /// 188 × 1024 × 10 = 1,925,120 bytes per chunk, so forty chunks cover at most 77,004,800
        /// bytes on each side.
        /// </summary>
        int tot_check_size = (188 * 1024 * 10);
        int tot_check_max_loop = 40;

        /// <summary>
        /// 先頭PCRの取得
        /// TOT取得が目的であるので取得できない時があるのはしかたなし
        /// </summary>
        /// <returns>時間取得成功時、TRUE</returns>
        protected override bool analyzeTopPcr()
        {
            resetTopPcr();

            bool totFlg = false;
            bool ret = false;
            long firstPcrms = 0;

            TsProgramTable pat = getPat();

            try
            {
                for (int j = 0; j < tot_check_max_loop; j++)
                {
                    // 取得したファイルデータの一定サイズ分を読む
                    byte[] readByte = readArea(tot_check_size * j, tot_check_size);
                    // readArea gives an empty array both at end of file and on a read error, and
                    // either ends the scan with the result so far.
                    if (readByte.Length == 0)
                    {
                        return ret;
                    }

                    if (j == 0)
                    {
                        // Must run before the isTsFile check, which depends on the packet size
                        // found here.
                        ReadPacketSize = TsPacket.analyzePacketSize(readByte, 0);

                        if (!isTsFile)
                        {
                            return false;
                        }
                    }

                    int syncIndex = 0;
                    int syncBufSize;
                    // Keeps at least 188 bytes after the position so a whole packet is still in
                    // the buffer. checkSyncIndex's out value is the position the loop resumes from
                    // at the bottom.
                    while (syncIndex < readByte.Length - 188)
                    {
                        syncIndex  = checkSyncIndex(readByte, syncIndex, readByte.Length, out syncBufSize, false);
                        if (syncIndex < 0)
                        {
                            break;
                        }
                        
                        TsPacket.PacketType pt = pat.push(readByte, syncIndex);

                        switch (pt)
                        {
                            case TsPacket.PacketType.PCR: // PCR
                                // 最初に見付かったPCR
                                long firstPcr = TsPacket.getPcrtime(readByte, syncIndex);
                                // A zero or negative PCR value is ignored, so it can neither start
                                // nor advance a PID's timing.
                                if (firstPcr > 0)
                                {
                                    int pid = TsPacket.getPid(readByte, syncIndex);
                                    pat.getPmt(pid);
                                    // 最初の時間の場合は、時間をPCRに記録しておく
                                    if (pcrtime[pid].topPcrTime > 0)
                                    {
                                        // 始めに算出するPCR
                                        ret = true;
                                        // Elapsed ms between this PID's first PCR and this packet.
                                        // Each later PCR overwrites it, so a TOT always pairs with
                                        // the most recent one.
                                        firstPcrms = TsPacket.pcr2msec(pcrtime[pid].topPcrTime,
                                            firstPcr);
                                    }
                                    else
                                    {
                                        // The first PCR seen on a PID becomes its reference for
                                        // every later PCR on the same PID.
                                        pcrtime[pid].topPcrTime = firstPcr;
                                    }
                                }
                                break;
                            case TsPacket.PacketType.PAT:
                                // Only the first PAT's services are kept, so later service changes
                                // in the head region don't alter the head list.
                                if (hshTopPat.Count == 0)
                                {
                                    foreach (object key in pat.ServiceList.Keys)
                                    {
                                        hshTopPat.Add(key, pat.ServiceList[key]);
                                    }
                                }
                                break;
                            case TsPacket.PacketType.TOT:
                                DateTime dt;
                                // Only the first TOT that decodes counts. Example: a PID's first
                                // PCR, then a PCR 2500 ms later, then a TOT of 12:00:05 gives
                                // top_tot_sec 2, so getStartTOT returns 12:00:03. A TOT before any
                                // second PCR gives an offset of 0.
                                if (!totFlg
                                    && TsPacket.getTotDatetime(readByte, syncIndex, out dt))
                                {
                                    top_tot_datetime = dt;
                                    top_tot_sec = firstPcrms / 1000;
                                    totFlg = true;
                                }
                                break;
                        }

                        // 本当は、TOTをサービスＩＤと関連付けないといけないけど、
                        // 　TsPmtPatクラスを利用しないと実現が面倒。
                        // 　ただ、2011.6.30現在、NHK教育とNHK総合は同じTOTを発信していると認識
                        // 　もしかしたら、NHK教育はTOTつけ忘れの可能性もあるが
                        //      今は、ＰＣＲがあるかないかを判定ポイントにしたいので、NHK教育は誤判定が
                        //      許容されると予想。
                        if (ret)
                        {
                            // This break leaves only the packet loop of the current chunk, not the
                            // chunk loop.
                            if (totFlg)
                            {
                                break;
                            }
                        }

                        syncIndex = syncBufSize;
                    }
                }

                return ret;
            }
            finally
            {
                // Runs on every exit, including the early returns. It copies whatever service list
                // pat holds when no PAT case filled the head table.
                if (hshTopPat.Count == 0)
                {
                    foreach (object key in pat.ServiceList.Keys)
                    {
                        hshTopPat.Add(key, pat.ServiceList[key]);
                    }
                }
            }
        }

        /// <summary>
        /// 最後尾のPCRまで取得
        /// </summary>
        /// <returns>最後に取得した時間位置(ミリ秒)</returns>
        protected override long analyzeTailPcr()
        {
            bool totFlg = false;
            bool ret = false;
            long firstPcrms = 0;
            long lastPcrms = 0;
            tail_tot_back_sec = 0;
            long retLastSec = 0;

            long[] firstPcr = new long[0x2000];

            TsProgramTable pat = new TsProgramTable();

            try
            {
                for (int j = 0; j < tot_check_max_loop; j++)
                {
                    // 取得したファイルデータの一定サイズ分を読む
                    long seekPosition = Math.Max(getFileLength() - tot_check_size * (j + 1), 0);

                    byte[] readByte = readArea(seekPosition , tot_check_size);
                    if (readByte.Length == 0)
                    {
                        return retLastSec;
                    }

                    // Starts at the last whole packet of the chunk. Before parsing, i is replaced
                    // by the position syncPacketReverse returns.
                    for (int i = readByte.Length - ReadPacketSize; 0 <= i ; i-=ReadPacketSize)
                    {
                        i = TsPacket.syncPacketReverse(readByte, i, 0, ReadPacketSize);
                        
                        TsPacket.PacketType pt = pat.push(readByte, i);

                        switch (pt)
                        {
                            case TsPacket.PacketType.PCR:

                                int pid = TsPacket.getPid(readByte, i);
                                TsPMT pmt = pat.getPmt(pid);
                                // Only PCRs on the PCR PID named by a known PMT count here. The
                                // head scan accepts any packet classed as PCR.
                                if( pmt != null
                                    && pmt.PcrPid == pid)
                                {
                                    long pcr = TsPacket.getPcrtime(readByte, i);
                                    if (pcr > 0)
                                    {
                                        if (pcrtime[pid].topPcrTime > 0)
                                        {
                                            if (firstPcr[pid] == 0)
                                            {
                                                // 末尾側の初PCRが不明なら、今の値をとっておく
                                                firstPcr[pid] = pcr;
                                            }
                                            else if (firstPcr[pid] <= 0)
                                            {
                                                // A provisional negative entry is made positive and
                                                // becomes the PID's final-PCR reference. The current
                                                // pcr is not used on this pass.
                                                firstPcr[pid] = -firstPcr[pid];
                                            }
                                            else
                                            {
                                                // Elapsed ms from this earlier PCR to the PID's
                                                // final PCR. Each further step backward makes it
                                                // larger.
                                                lastPcrms = TsPacket.pcr2msec(pcr, firstPcr[pid]);
                                            }

                                            // Duration from the head's first PCR on this PID to
                                            // the tail's final PCR. It is stored as tail_tot_sec
                                            // once a TOT is known.
                                            firstPcrms = TsPacket.pcr2msec(pcrtime[pid].topPcrTime, firstPcr[pid]);
                                            if (tail_tot_sec < 0)
                                            {
                                                // Covers the order in which the TOT was met before
                                                // any PCR pair existed, so the offsets are filled in
                                                // at the first PCR after it.
                                                if (totFlg)
                                                {
                                                    // 算出します。
                                                    tail_tot_sec = firstPcrms / 1000;
                                                    tail_tot_back_sec = lastPcrms / 1000;
                                                }
                                            }

                                            if (!ret)
                                            {
                                                ret = true;
                                                // Only the first pairing sets the return value, in
                                                // milliseconds.
                                                retLastSec = firstPcrms;
                                            }

                                        }
                                        else
                                        {
                                            firstPcr[pid] = pcr;
                                        }
                                    }
                                }
                                break;
                            case TsPacket.PacketType.PAT:
                                if (hshTailPat.Count == 0)
                                {
                                    foreach (object key in pat.ServiceList.Keys)
                                    {
                                        hshTailPat.Add(key, pat.ServiceList[key]);
                                    }
                                }
                                break;
                            case TsPacket.PacketType.TOT:
                                DateTime dt;
                                // Because the scan runs backward, the first TOT that decodes is
                                // the last one in the file.
                                if( !totFlg
                                    && TsPacket.getTotDatetime(readByte, i, out dt))
                                {
                                    tail_tot_datetime = dt;

                                    // If PCR data came first, the offsets are stored now.
                                    // Otherwise the PCR branch stores them later.
                                    if (firstPcrms > 0)
                                    {
                                        // 算出できていたら算出します。
                                        tail_tot_sec = firstPcrms / 1000;
                                        tail_tot_back_sec = lastPcrms / 1000; 
                                    }
                                    totFlg = true;
                                }

                                break;
                            default:

                                // Until a result exists, any other packet carrying a PCR fills an
                                // empty slot with its negated value, so the PCR branch can tell it
                                // apart from a confirmed one.
                                if (!ret)
                                {
                                    long first_pcr = TsPacket.getPcrtime(readByte, i);
                                    int wk_pid = TsPacket.getPid(readByte, i);
                                    if (first_pcr > 0
                                        && firstPcr[wk_pid] == 0)
                                    {
                                        // 色んなパケットから、末尾PCR以前のPCRを拾いつつ。
                                        firstPcr[wk_pid] = -first_pcr;
                                    }
                                }

                                break;
                        }   // switch (pt)

                        // Leaves the packet loop of this chunk only. The chunk loop still
                        // continues until seekPosition reaches 0 or the forty chunks are used.
                        if (ret
                                && totFlg)
                        {
                            break;
                        }
                    }

                    if (seekPosition <= 0)
                    { 
                        // 末尾を過ぎたら終わり
                        break;
                    }
                }

                return retLastSec;
            }
            catch (Exception e)
            {
                // A read or parse error returns whatever duration was paired so far, 0 if none.
                CommonLog.write_debug("末尾PCR取得失敗",e);

                return retLastSec;
            }
            finally
            {
                // Same fallback as the head scan: the tail list takes pat's current services if no
                // PAT case filled it.
                if (hshTailPat.Count == 0)
                {
                    foreach (object key in pat.ServiceList.Keys)
                    {
                        hshTailPat.Add(key, pat.ServiceList[key]);
                    }
                }
            }
        }

        /// <summary>
        /// Always answers false and does no work, since this reader only inspects files.
        /// </summary>
        protected override bool syncSendTiming(bool reload_flg)
        {
            return false;
        }

        /// <summary>
        /// 先頭にTOTがあったか
        /// </summary>
        internal bool hasStartTOT()
        {
            return (top_tot_sec >= 0);
        }

        /// <summary>
        /// 末尾TOTはあったか
        /// </summary>
        internal bool hasEndTOT()
        {
            return (tail_tot_sec >= 0);
        }

        internal DateTime getStartTOT()
        {
            // Moves the head TOT back by the PCR time elapsed before it, giving the clock time at
            // the first PCR.
            return top_tot_datetime.AddSeconds(-top_tot_sec);
        }

        internal DateTime getEndTOT()
        {
            // Example: a last TOT of 21:00:00 with tail_tot_back_sec 4 gives 21:00:04, the clock
            // time at the final PCR.
            return tail_tot_datetime.AddSeconds(tail_tot_back_sec);
        }

        internal string getTopService()
        {
            return hashKey2string(hshTopPat);
        }

        internal string getTailService()
        {
            return hashKey2string(hshTailPat);
        }

        internal string getNowService()
        {
            return hashKey2string(getPat().ServiceList);
        }

        /// <summary>
        /// DictionaryのKeyを文字列にして返却
        /// </summary>
        /// <param name="hsh"></param>
        /// <returns></returns>
        string hashKey2string(Hashtable hsh)
        {
            // Sorting makes the result independent of Hashtable order, so head and tail lists
            // compare as strings. The sort is on text, so keys 999 and 1024 give "1024,999".
            string[] texts = new string[hsh.Keys.Count];

            int i = 0;
            foreach (object key in hsh.Keys)
            {
                texts[i] = key.ToString();
                i++;
            }

            Array.Sort<string>(texts);

            return string.Join(",", texts);
        }

        /// <summary>
        /// 0 when no stream is open, for example after closeFile.
        /// </summary>
        internal long getNowFilePosition()
        {
            if (fStream != null)
            { 
                return fStream.Position;
            }

            return 0;
        }

        internal string[] getDivideLog()
        {
            return ((TsFileDivideWriter)sender).getDivideLog();
        }

        internal int getDivideCount()
        {
            return ((TsFileDivideWriter)sender).getDivideCount();
        }

        /// <summary>
        /// Does nothing while sender is null. getDivideLog and getDivideCount above cast sender
        /// without this check.
        /// </summary>
        internal void setDivideRule(bool DivideService, bool DividePcr, bool DivideTot)
        {
            if (sender != null)
            {
                ((TsFileDivideWriter)sender).setDivideRule(DivideService, DividePcr, DivideTot);
            }

        }
    }
}
