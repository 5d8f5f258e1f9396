using System;
using System.Diagnostics;
using System.Collections;

using System.Threading;
using System.Windows.Forms;


namespace tsfile2u
{
    abstract internal class TsReader :TsReaderBase
    {


        /// <summary>
        /// 先頭からみてPCRのtimeがあるかを確認するファイルバイトサイズ
        /// </summary>
        const int pcrCheckSize = 1048576;
         

        /// <summary>
        /// 送信開始時間
        /// </summary>
        protected DateTime delay_start_time;
        /// <summary>
        /// 最初にループする前に遅延する時間（msec   -値にすると前の映像が表示される）
        /// </summary>
        int first_send_msec = 0;

        /// <summary>
        /// PAT
        /// </summary>
        TsProgramTable pat;

        int sync_error_count;

        /// <summary>
        /// TSファイルの記録開始時刻（TOT信号から取得する）
        /// </summary>
        private DateTime record_start_time;
        /// <summary>
        /// TOT信号を取得できているかのフラグ
        /// </summary>
        bool is_get_tot;
        /// <summary>
        /// 送信中かのフラグ
        /// </summary>
        bool is_run;

        /// <summary>
        /// シーク等により一時送信停止したい場合のフラグ
        /// </summary>
        protected bool is_pausing = false;
        /// <summary>
        /// 送信を終了したフラグ
        /// ループ状態もしくは手動停止時にはtrueになる
        /// </summary>
        bool is_send_finished;

        /// <summary>
        /// 再生位置(ミリ秒   ms)
        /// </summary>
        protected long nowMilliSec;

        /// <summary>
        /// スレッドを継続させるかどうかのフラグ
        /// </summary>
        protected bool thread_run_flag;

        /// <summary>
        /// 最後にPCR情報を取得したPID
        /// </summary>
        protected int last_pcr_pid;


        /// <summary>
        /// 再生スレッド
        /// </summary>
        Thread thread;
        /// <summary>
        /// TSファイル名
        /// </summary>
        protected string filename = "";

        /// <summary>
        /// データが来ない場合に待機する秒数
        /// </summary>
        protected int no_data_accept_second = 5;

        /// <summary>
        /// PCR情報のロック用オブジェクト
        /// </summary>
        protected object objPcrTimeLock = new object();

        /// <summary>
        /// TSファイルの容量
        /// </summary>
        long fileLength = 0;
        /// <summary>
        /// TSファイル詳細解析中のファイル容量
        /// </summary>
        long openingFileLength = 0;
        /// <summary>
        /// 秒数から開始オフセットに変換するテーブル
        /// </summary>
        long[] seekIndex4Sec;

        /// <summary>
        /// 先頭PCR時間を取得したかどうかのフラグ
        /// </summary>
        bool isHavingTopPcrtime = false;

        /// <summary>
        /// ファイル全体の秒数
        /// </summary>
        int fullSec;

        /// <summary>
        /// 現在の再生位置　PCRから取得する
        /// </summary>
        long nowPlayMilliSec;


        /// <summary>
        /// 送信を開始するPMTのサービスID
        /// </summary>
        int send_service_id;

        /// <summary>
        /// パケットが締め切った場合に送信するフェイクPATのタイミング
        /// </summary>
        int send_fake_PAT;
        /// <summary>
        /// PAT再構築するかどうかのフラグ
        /// </summary>
        bool rewrite_pat = true;

        /// <summary>
        /// type Dの送信を止める
        /// </summary>
        bool no_send_type_d;
        /// <summary>
        /// TOTを送信しないフラグ
        /// </summary>
        bool no_send_tot;

        /// <summary>
        /// シーク時にリトライするかどうかのフラグ
        /// </summary>
        bool retry_seek = false;


        object objLockSeek2Sec = new object();
        protected int seek2sec = -1;

        protected object lock4Pause = new object();

        protected PcrSync[] pcrtime;



        internal TsReader()
        {
            pcrtime = new PcrSync[8192];
            for (int j = 0; j < 8192; j++)
            {
                pcrtime[j] = new PcrSync();
            }

        }


        #region from common
        protected abstract clsReadBuffer read();
        protected abstract long seek(long seek);
        internal abstract bool setFilename(string filename);
        protected abstract byte[] readArea(long seek, int size);
        protected abstract void clearBuffer();
        internal abstract int getNowBufferCount();

        override protected bool setFilename(string filename, long fileLength)
        {
            lock (objPcrTimeLock)
            {
                this.filename = filename;
                this.fileLength = fileLength;
                openingFileLength = 0;

                is_get_tot = false;

                if (open() == false)
                {
                    return false;
                }
                isHavingTopPcrtime = false;

                fullSec = getFullSec(fileLength);
                if (fullSec <= 0)
                {
                    return false;
                }
                resetSyncPcr();
                return base.setFilename(filename, fileLength);
            }
        }

        internal string getFilename()
        {
            return filename;
        }


        override protected bool open()
        {
            if (!this.isOpen)
            {
                this.pat = new TsProgramTable();

                this.send_service_id = 0;

                resetTopPcr();
            }
            return base.open();
        }


        override protected bool close()
        {
            base.close();
            thread_run_flag = false;
            fullSec = 0;
            this.filename = "";
            clearBuffer();

            if (sender != null)
            {
                sender.clear();
                sender.close();
            }

            return true;
        }
        #endregion

        #region 再生開始終了処理

        /// <summary>
        /// 送信スレッド開始
        /// </summary>
        /// <param name="wait_second"></param>
        /// <returns></returns>
        internal virtual bool Start(int wait_second)
        {
            bool ret = true;

            lock (this)
            {
                if (filename.Length == 0)
                {
                    this.close();
                    return false;
                }
                if (sender == null)
                {
                    this.close();
                    return false;
                }
                if (is_run == false)
                {
                    try
                    {
                        if (thread != null && thread != Thread.CurrentThread)
                        {
                            thread.Join(10000);
                        }
                        thread = null;

                        if (open() == false)
                        {
                            return false;
                        };
                        delay_start_time = DateTime.Now.AddSeconds(wait_second);

                        is_run = true;
                        thread_run_flag = true;
                        is_send_finished = false;
                        thread = new Thread(new ThreadStart(this.ThreadMethod));
                        thread.Start();
                    }
                    catch (Exception ex)
                    {
                        ret = false;
                        is_run = false;
                        thread_run_flag = false;
                        if (thread != null && thread.IsAlive)
                        {
                            thread.Abort();
                        }
                        showError("スレッド開始エラー", ex);
                    }
                }
            }

            return ret;
        }

        internal virtual void Stop()
        {
            lock (this)
            {
                if (is_run)
                {
                    is_pausing = false;
                    thread_run_flag = false;
                    seek2sec = -1;
                }
                isFileEnd = false;
                fullSec = 0;
            }
            is_pausing = false;
            if (thread != null)
            {
                if (thread != Thread.CurrentThread)
                {
                    if (thread.Join(10000))
                    {
                        debugWrite("reader終了成功");
                    }
                    else
                    {
                        thread.Abort();
                        debugWrite("reader終了タイムアウト");
                    }
                }
                thread = null;

                close();

            }

            is_send_finished = true;
        }

        /// <summary>
        /// スレッド終了時に呼び出すと
        /// 再度再生する場合に始めから再生するようになる
        /// </summary>
        protected void setThreadFinishedFlag()
        {
            is_run = false;
        }
        internal bool isRun
        {
            get { return is_run; }
        }

        /// <summary>
        /// 現在の再生位置(秒)
        /// </summary>
        private int nowSec
        {
            get { return (int)(nowMilliSec / 1000); }
        }

        /// <summary>
        /// PAT再構築するかどうかを設定する
        /// </summary>
        internal bool ReWritePAT
        {
            set { rewrite_pat = value; }
        }

        #endregion


        #region TS取得
        internal bool isStarting
        {
            get
            {
                return isHavingTopPcrtime;
            }
        }
        internal virtual long getFileLength()
        {
            open();
            return fileLength;
        }
        #endregion

        #region スレッド処理メイン

        protected virtual void ThreadMethod()
        {
            try
            {
                bool isNext = true;
              
                int tempsize = readByteSize * 2;

              
                clsReadBuffer remain_buff = new clsReadBuffer();

                //バッファメモリ確保
                remain_buff.allocateEmpty(tempsize);


                //ファイルオープン
                if (open() == false)
                {
                    showError("ファイルオープンエラー", null);
                    isNext = false;
                }
                //送信先オープン
                if (sender.open() == false)
                {
                    showError("送信先への接続に失敗しました。", sender.lastException);
                    isNext = false;
                }

                //指定時刻を再生位置として送信開始
                firstDelay(delay_start_time);

                sendFakePatPacket(1);

                while (isNext)
                {
                    int start = 0;
                    int next_start = 0;

                    bool skip_retry = false;

                    int error_count = 0;

                    //ファイルが終わるか、フラグが降りるまで送信ループ
                    while (thread_run_flag)
                    {

                        start = 0;
                        if (remain_buff.length < tempsize >> 1)
                        {
                            clsReadBuffer tempbuff = read();
                            if (tempbuff != null)
                            {
                                remain_buff.position = tempbuff.position - remain_buff.length;
                                remain_buff.addData(tempbuff.data, 0, tempbuff.length);

                            }
                        }

                        if (remain_buff.length < 0)
                        {
                            showError("ファイルの読み込みでエラーが発生しました。", null);
                            isNext = false;
                            thread_run_flag = false;
                            break;
                        }

                        if (remain_buff.length < SendPacketSize)
                        {
                            if (isFileEnd)
                            {
                                is_send_finished = true;
                                break;
                            }
                            if (++error_count > no_data_accept_second * 50)
                            {
                                break;
                            }
                            Thread.Sleep(20);
                        }
                        else
                        {
                            is_send_finished = false;
                            error_count = 0;
                        }
                        int send_count = 0;
                        while (start <= remain_buff.length - ReadPacketSize && seek2sec < 0 && thread_run_flag)
                        {
                            if (pause2seek())
                            {
                                break;
                            }

                            //1パケット分の処理
                            int packet_size = 0;
                            next_start = 0;

                            lock (objPcrTimeLock)
                            {
                                packet_size = analyzeNowPcr(remain_buff.data, remain_buff.position, ref start, out next_start, remain_buff.length);
                            }
                            if (packet_size > 0)
                            {
                                //PAT情報再構築等処理
                                TsPacket.PacketType packet_type = TsPacket.PacketType.ETC;
                                send_count++;
                                lock (objPcrTimeLock)
                                {
                                    packet_type = pat.push(remain_buff.data, start);
                                }
                                if (pause2seek())
                                {
                                    break;
                                }

                                //送信先の書き込み処理
                                int ret = pushPacket2Sender(remain_buff.data, start, packet_size, packet_type);
                                if (ret < 0)
                                {
                                    showError("パケットの送信に失敗したので再生を停止します。", getSenderException());
                                    Stop();
                                    isNext = false;
                                    break;
                                }
                                //送信パケットが存在した場合はタイミング調整
                                if (ret > 0 || skip_retry)
                                {
                                    skip_retry = syncSendTiming(remain_buff.length < remain_buff.data.Length >> 1 && !skip_retry);
                                }
                            }

                            start = next_start;

                            if (skip_retry)
                            {
                                break;
                            }
                        }


                        lock (objPcrTimeLock)
                        {
                            if (seek2sec >= 0)
                            {
                                seekSec4Thread();
                                remain_buff.length = 0;
                                seek2sec = -1;
                                sender.clear();
                                resetSyncPcr();
                                sendFakePatPacket(1);
                            }
                            else
                            {
                                remain_buff.position += start;

                                int datasize = remain_buff.length - start;
                                if (datasize > 0)
                                {
                                    remain_buff.overWrite(remain_buff.data, start, datasize);
                                }
                                else
                                {
                                    remain_buff.length = 0;
                                }
                            }
                        }
                    }

                    sender.send_all();

                    if (thread_run_flag)
                    {
                        isFileEnd = true;
                        isNext = isLoop;

                        if (isNext)
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        isNext = false;
                    }
                }
                //送信先を閉じる
                close();
            }
            catch (Exception ex)
            {
                showError("読み込み処理でエラーが発生しました。", ex);
                try
                {
                    //送信先を閉じる (a full disk can fail this again; the error is shown above)
                    close();
                }
                catch (Exception closeEx)
                {
                    debugWrite("送信先を閉じられませんでした。", closeEx);
                }
            }


            is_run = false;
            is_send_finished = true;

            callback4PlayEnd();
        }



        /// <summary>
        /// タイムスタンプ情報を作成しながら送信処理
        /// </summary>
        /// <param name="packet_type"></param>
        protected int pushPacket2Sender(byte[] data, int start, int size, TsPacket.PacketType packet_type)
        {
            if (size <= 0)
            {
                return 0;
            }

            if (isSendPacket(data, start, packet_type) == true)
            {
                if (isPacket188Byte)
                {
                    size = 188;
                }
                return sender.push(data, start, size);
            }
            return 0;
        }

        protected Exception getSenderException()
        {
            if (sender != null)
            {
                return sender.lastException;
            }
            return null;
        }


        private void sendFakePatPacket(int timing)
        {
            if ((send_fake_PAT & timing) == timing)
            {
                int pmt_service_id = send_service_id;
                if (timing == 2)
                {
                    pmt_service_id = -2;
                }
                byte[] temp = pat.createFakePacket(pmt_service_id, SendPacketSize);
                sender.push(temp, 0, temp.Length);
            }
        }

        /// <summary>
        /// パケットを送信してもよいかどうかを判定する
        /// </summary>
        /// <param name="temp"></param>
        /// <param name="start"></param>
        /// <param name="packet_type"></param>
        /// <returns></returns>
        protected bool isSendPacket(byte[] temp, int start, TsPacket.PacketType packet_type)
        {
            int pid = TsPacket.getPid(temp, start);

            bool isSend = true;

            if (packet_type == TsPacket.PacketType.PAT)
            {

                if (send_service_id < 0 && pat.PatChangeCount > 2)
                {
                    //pat version が3回以上変更されていて 1seg用のPMTが見つからなかったら、サービスIDを送信側で切り替えないように設定

                    bool setNoSwitch = true;

                    foreach (TsPMT tspmt in pat.ServiceList.Values)
                    {
                        if (TsPacket.is1SegPmtPid(tspmt.PmtPid))
                        {
                            setNoSwitch = false;
                            break;
                        }
                    }
                    if (setNoSwitch)
                    {
                        send_service_id = 0;
                    }
                }





                //PAT情報が変更されていた場合PAT情報を書き換えてサービスID以外は送らないようにする
                if (send_service_id != 0 && rewrite_pat == true)
                {
                    TsPMT pmt = pat.getPmt4Service(send_service_id);
                    if (pmt != null)
                    {
                        pat.rewritePAT(ref temp, start, pmt, false);
                    }
                }
            }
            else
            {
                if (send_service_id != 0)
                {
                    //特定サービスIDのみを送信するモードだった場合、指定サービス以外のPIDは送信しない

                    //特定サービスPIDリストを取得する
                    Hashtable pmt_list = pat.getPmtList(pid);

                    //その他のパケットの場合指定したサービスID以外のパケットは送信しない
                    if (pmt_list != null)
                    {

                        isSend = false;
                        foreach (TsPMT pmt in pmt_list.Values)
                        {
                            if (pmt.ServiceId == send_service_id)
                            {
                                isSend = true;
                                break;
                            }

                            if (send_service_id < 0 && TsPacket.is1SegPmtPid(pmt.PmtPid))
                            {
                                isSend = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (isSend)
            {
                if (no_send_type_d)
                {
                    //type Dは拒否設定お使用中
                    TsPMT pmt = pat.getPmt(pid);
                    if (pmt != null && pmt.getStreamType(pid)
                        == TsPacket.MPEG2StreamType.ISO_IEC_13818_6_TYPE_D)
                    {
                        isSend = false;
                    }
                }

                //TOT送信しない
                if (packet_type == TsPacket.PacketType.TOT && no_send_tot)
                {

                    isSend = false;
                }
            }

            return isSend;
        }


        #region シーク位置移動

        /// <summary>
        /// 一時停止してシーク要求が来るまで待機する
        /// </summary>
        /// <returns></returns>
        bool pause2seek()
        {
            bool pausing = false;

            lock(lock4Pause)
            {

                //停止要求が来ていた場合は一時停止する
                while (isPause)
                {
                    Thread.Sleep(20);
                    pausing = true;
                }
            }
            if (pausing)
            {
                Thread.Sleep(1);
                resetSyncPcr();
                if (seek2sec >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        internal void wait4pause_end()
        {
            lock(lock4Pause)
            {
            }
        }

        internal bool isSeeking
        {
            get
            {
                return seek2sec >= 0;
            }
        }
        /// <summary>
        /// シーク完了まで待機する
        /// </summary>
        /// <returns>trueにはなってもfalseにはならない</returns>
        internal bool wait4seek_end()
        {
            bool ret = false;

            while (seek2sec >= 0)
            {
                Application.DoEvents();
                Thread.Sleep(5);
                ret = true;
            }

            return ret;
        }
        #endregion

        /// <summary>
        /// PCR同期時にあらかじめ設定した秒数だけ送信前に待機する。
        /// </summary>
        /// <param name="start_time"></param>
        protected virtual void firstDelay(DateTime start_time)
        {
            long mm;
            do
            {
                TimeSpan ts = start_time.Subtract(DateTime.Now);
                mm =(long)ts.TotalMilliseconds;
                if (mm < 0)
                {
                    break;
                }
                nowMilliSec = -mm;
                Thread.Sleep((int)Math.Min(mm, 1000));
                mm -= 1000;
            } while (mm >= 0);

  
            resetSyncPcr();

            callback4PlayStart();
        }

        /// <summary>
        /// 現時点の再生位置を取得する
        /// </summary>
        /// <returns>秒数</returns>
        internal int getNowSecond()
        {
            if (fullSec <= 0)
            {
                return 0;
            }

            int ret;
            if (getFullSec() > 0)
            {
                bool gotLock = false;
                try
                {
                    gotLock = Monitor.TryEnter(objPcrTimeLock, 100);
                    ret = nowSec;
                }
                finally
                {
                    if (gotLock)
                        Monitor.Exit(objPcrTimeLock);
                }
                return ret;

            }
            return 0;
        }










        /// <summary>
        /// 現在PATデータを取得する
        /// </summary>
        /// <returns></returns>
        internal TsProgramTable getPat()
        {
            if (pat == null)
            {
                open();
            }
            return pat;
        }

        /// <summary>
        /// 送信するサービスIDを設定する
        /// </summary>
        internal virtual int SendService
        {
            set
            {
                send_service_id = value;
                if (isOpen)
                {
                    sendFakePatPacket(1);
                }
            }
            get
            {
                return send_service_id;
            }

        }


        /// <summary>
        /// 送信先へ送信するフェイクPATパケットのタイミングを指定する
        /// </summary>
        /// <param name="send_fake_pat_timing"></param>
        internal virtual void setSendFakePAT(int send_fake_pat_timing)
        {
            send_fake_PAT = send_fake_pat_timing;
        }

        /// <summary>
        /// TypeD   取扱説明書　などのデータを送信しないフラグを設定する
        /// </summary>
        /// <param name="no_send_type_d"></param>
        internal virtual void setNoSendTypeD(bool no_send_type_d)
        {
            this.no_send_type_d = no_send_type_d;
        }

        /// <summary>
        /// TOTを送信しないようにする
        /// </summary>
        internal virtual void setNoSendTOT(bool no_send_tot)
        {
            this.no_send_tot = no_send_tot;
        }

        internal virtual void setFirstSend100msec(byte first_send_100msec)
        {
            first_send_msec = first_send_100msec * 100;
        }
        internal virtual void setRetrySeek(bool retry_seek)
        {
            this.retry_seek = retry_seek;
        }

        /// <summary>
        /// 一時停止フラグを指定する
        /// </summary>
        internal virtual bool isPause
        {
            get
            {
                return is_pausing || isSendFinished;
            }
            set
            {
                is_pausing = value;
            }
        }
        /// <summary>
        /// 送信を終了したかのフラグ
        /// </summary>
        internal virtual bool isSendFinished
        {
            get { return is_send_finished; }
        }
        /// <summary>
        /// 指定秒数の位置へシークする
        /// </summary>
        /// <param name="sec"></param>
        internal virtual void seekSec(int sec)
        {
            if (sec == nowSec)
            {
                return;
            }

            lock (objLockSeek2Sec)
            {
                seek2sec = sec;
                nowMilliSec = sec * 1000;
                isFileEnd = false;
                clearBuffer();
                sender.clear();
            }
        }
        /// <summary>
        /// 内部スレッドで実行するシーク移動
        /// </summary>
        protected virtual void seekSec4Thread()
        {
            try
            {
                Thread.Sleep(50);

                lock (objPcrTimeLock)
                {
                    int seek_sec = seek2sec;
                    long offset = calcSeekSec2Offset(seek_sec);
                    if (offset <= 0)
                    {
                        offset = 0;
                    }
                    else if (offset != getFileLength() && retry_seek)
                    {
                        //再生結果から数回補正
                        int lastsec = -1;
                        for (int i = 0; i < 16; i++)
                        {
                            int nowSec = analyzeSeekPcr(seek_sec, offset);

                            if (nowSec < 0)
                            {
                                break;
                            }

                            offset = calcSeekSec2Offset(seek_sec);

                            if (seek_sec == nowSec || lastsec == nowSec)
                            {
                                break;
                            }
                            lastsec = nowSec;
                        }
                    }
                    isFileEnd = false;
                    offset = seek(offset);


                    lock (objLockSeek2Sec)
                    {
                        resetSyncPcr();
                        sender.clear();
                        seek2sec = -1;
                    }
                }
                Thread.Sleep(5);

                callback4SeekEnd();

            }
            catch (Exception ex)
            {
                showError("ファイル位置移動に失敗しました。", ex);
            }
        }

        long calcSeekSec2Offset(int sec)
        {
            try
            {
                long ret = 0;

                if (sec > 0 && getFullSec() > 0)
                {
                    //開始検索秒数
                    if (seekIndex4Sec != null && sec < seekIndex4Sec.Length)
                    {
                        ret = seekIndex4Sec[sec];
                        if (ret == 0)
                        {

                            //開始秒数が決まっていない場合は近似値から開始位置を求める
                            long last_offset = 0;
                            int before_sec;
                            for (before_sec = sec - 1; before_sec > 0; before_sec--)
                            {
                                if (seekIndex4Sec[before_sec] > 0)
                                {
                                    last_offset = seekIndex4Sec[before_sec];
                                    break;
                                }
                            }
                            if (last_offset == 0)
                            {
                                before_sec = 0;
                            }

                            int next_sec = sec + 1;
                            long next_offset = 0;

                            if (sec < seekIndex4Sec.Length - 1)
                            {
                                for (next_sec = sec + 1; next_sec < seekIndex4Sec.Length; next_sec++)
                                {
                                    if (seekIndex4Sec[next_sec] > 0)
                                    {
                                        next_offset = seekIndex4Sec[next_sec];
                                        break;
                                    }
                                }
                            }
                            if (next_offset == 0)
                            {
                                next_offset = getFileLength();
                                next_sec = getFullSec();
                            }

                            ret = (next_offset - last_offset) * (sec - before_sec) / (next_sec - before_sec) + last_offset;

                            debugWrite(CommonMethod.sec2time(sec) + "  " + ret + " = (" + next_offset + " - " + last_offset + ") * (" +
                                sec + " - " + before_sec + ") / (" + next_sec + " - " + before_sec + ") + " + last_offset);
                        }
                        else
                        {
                            debugWrite(CommonMethod.sec2time(sec) + " (" + ret + ")");
                        }
                    }

                    if (ret == 0)
                    {
                        ret = getFileLength() * sec / getFullSec();
                    }
                }
                return ret;
            }
            catch (Exception ex)
            {
                showError("ファイル移動位置の算出に失敗しました。", ex);
                return 0;
            }
        }


        /// <summary>
        /// 指定位置から時間データを探し指定秒数に一致したら時間を返す
        /// </summary>
        /// <param name="sec"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        int analyzeSeekPcr(int sec, long offset)
        {
            int now_sec = -1;

            for (int step = 0; step < 10; step++)
            {
                long seekPosition = offset + pcrCheckSize * step;

                byte[] readByte = readArea(seekPosition, pcrCheckSize);
                if (readByte.Length == 0)
                {
                    return -1;
                }

                for (int i = 0; i <= readByte.Length - 188; i += ReadPacketSize)
                {

                    i = TsPacket.syncPacket(readByte, i, readByte.Length, ReadPacketSize, false);
                    TsPacket.PacketType type = pat.push(readByte, i);

                    long pcrtime = TsPacket.getPcrtime(readByte, i);
                    if (type == TsPacket.PacketType.PCR && pcrtime > 0)
                    {
                        int pid = TsPacket.getPid(readByte, i);

                        TsPMT pmt = pat.getPmt(pid);

                        if (this.pcrtime[pid].topPcrTime > 0
                            && pmt != null && pmt.PcrPid == pid)
                        {
                            this.pcrtime[pid].last_pcrtime = pcrtime;
                            now_sec = (int)(this.pcrtime[pid].getNowFileMsec() / 1000);

                            entrySeekSecond(seekPosition + i, now_sec, true);

                            if (now_sec >= sec)
                            {
                                return now_sec;
                            }
                        }
                    }
                }
            }
            return now_sec;
        }

        private void entrySeekSecond(long seek_position, int now_sec, bool retry_get_fullsec)
        {
            if (now_sec == 0)
            {
                return;
            }
            if (now_sec < 0)
            {
                return;
            }

            lock (objPcrTimeLock)
            {
                if (seekIndex4Sec == null)
                {
                    return;
                }
                if (retry_get_fullsec)
                {
                    if (now_sec > getFullSec())
                    {
                        int fullsec = getFullSec(getFileLength());
                        if (now_sec > fullsec)
                        {
                            return;
                        }
                    }
                }

                if (now_sec >= seekIndex4Sec.Length)
                {
                    reallocSeekIndex(now_sec);
                }
                if (seekIndex4Sec[now_sec] > 0)
                {
                    seekIndex4Sec[now_sec] = Math.Min(seek_position, seekIndex4Sec[now_sec]);
                }
                else
                {
                    seekIndex4Sec[now_sec] = seek_position;
                }
                if (now_sec > 0 && seekIndex4Sec[now_sec] < seekIndex4Sec[now_sec - 1])
                {
                    seekIndex4Sec[now_sec] = 0;
                }

            }
        }




        /// <summary>
        /// PCRとの同期情報を初期化
        /// </summary>
        protected void resetSyncPcr()
        {
            for (int j = 0; j < 8192; j++)
            {
                pcrtime[j].startPcrtime = 0;
                pcrtime[j].last_pcrtime = 0;
                pcrtime[j].resetStartTime();

                pcrtime[j].addMillisecond2StartTime(-first_send_msec);
            }
            nowPlayMilliSec = 0;

        }


        /// <summary>
        /// 0x47がどこにあるかを確認
        /// </summary>
        /// <param name="buff"></param>
        /// <param name="start"></param>
        /// <param name="tail"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        protected int checkSyncIndex(byte[] buff,  int start, int tail, out int next, bool debug_sync_error)
        {
            int ret = -1;
            next = -1;

            for (int i = start; i < tail; i++)
            {
                if (SendPacketSize != ReadPacketSize && TsPacket.isSync(buff, i, tail, SendPacketSize, 3))
                {
                    ret = i;
                    next = i + SendPacketSize;
                    break;
                }

                if (TsPacket.isSync(buff, i, tail, ReadPacketSize, 3))
                {
                    ret = i;
                    next = i + ReadPacketSize;
                    break;
                }
            }

            if (ret == start)
            {
                sync_error_count = 0;
            }
            else
            {
                //シンク情報見失った状態
                if (debug_sync_error)
                {
                    CommonLog.write_debug("0x47同期エラー " + start + "=>" + ret + "(" + (ret - start) + ")");
                }

                if (buff[start] == 0x47 && ret < 0 && start + ReadPacketSize < tail || ++sync_error_count > 5)
                {
                    //tsファイルのパケットサイズ再確認
                    ReadPacketSize = TsPacket.analyzePacketSize(buff, start);
                    sync_error_count = 0;
                }
            }

            return ret;
        }

        /// <summary>
        /// 現状のPCR情報から次のストリームのスタート位置を確認し、現在の終了位置までのデータサイズを返します。
        /// </summary>
        /// <param name="buff"></param>
        /// <param name="seekPosition"></param>
        /// <param name="start"></param>
        /// <param name="next"></param>
        /// <param name="tail"></param>
        /// <returns>1パケット分の末尾の先頭から開始までのゼロからはじめる今回の最終末尾位置</returns>
        protected int analyzeNowPcr(byte[] buff, long seekPosition, ref int start, out int next,  int tail)
        {
            start = checkSyncIndex(buff, start, tail, out next, true);
            if (start < 0)
            {
                start = tail;
                next = tail;

                return 0;
            }

           
            if (next > tail)
            {
                next = tail;
                return 0;
            }

            if (analyzeTot(buff, start, nowSec))
            {
                return next - start;
            }
            long pcrtime = TsPacket.getPcrtime(buff, start);

            if (pcrtime == -1)
            {
                resetSyncPcr();
                return next - start;
            }
            else if (pcrtime < 0)
            {
                return 0;
            }
            else if (pcrtime == 0)
            {
                return next - start;
            }

            int pid = TsPacket.getPid(buff, start);
            TsPMT pmt = pat.getPmt(pid);
            if (pmt != null)
            {
                bool setSendService1Seg = false;
                if (pmt.PcrPid != pid)
                {
                    return next - start;
                }
                if (send_service_id == -1 && TsPacket.is1SegPmtPid(pmt.PmtPid))
                {
                    setSendService1Seg = true;
                    send_service_id = -1;

                }
                else if (send_service_id == -1)
                {
                    send_service_id = 0;
                }


                if (pat.ServiceList.Count == 1)
                {
                    if (TsPacket.is1SegPmtPid(pid))
                    {
                        setSendService1Seg = true;
                    }
                }

                sender.Is1Seg = setSendService1Seg;


            }


            this.pcrtime[pid].last_pcrtime = pcrtime;
            sendFakePatPacket(2);

            if (this.pcrtime[pid].startPcrtime == 0)
            {
                //最初のPCR情報は未知データなので入れるだけ
                this.pcrtime[pid].startPcrtime = pcrtime;


                //PCRの開始時間を設定する。個体によって最初のデータが映る順番が異なる。
                if (last_pcr_pid > 0)
                {
                    long firstPcrTime = this.pcrtime[last_pcr_pid].getPlayPcrMsec();
                    this.pcrtime[pid].addMillisecond2StartTime(firstPcrTime);
                }
                else
                {
                    this.pcrtime[pid].resetStartTime();
                }

                return next - start;
            }
            else if (this.pcrtime[pid].startPcrtime > 0)
            {
                //各PIDの再生位置欄を更新
                nowPlayMilliSec = TsPacket.pcr2msec(this.pcrtime[pid].startPcrtime,
                    pcrtime);

                last_pcr_pid = pid;
            }


            if (this.pcrtime[pid].topPcrTime > 0)
            {
                if (seek2sec < 0)
                {
                    //再生開始位置からの時間を求め、再生位置確認行列に代入
                    long nowMilliSec = TsPacket.pcr2msec(this.pcrtime[pid].topPcrTime, pcrtime);
                    if (nowMilliSec < 0 || 90000000 < nowMilliSec)
                    {
                        //負の値もしくは一日分以上は異常値とみなし、現在値を先頭にする
                        this.pcrtime[pid].topPcrTime = pcrtime;
                        nowMilliSec = 0;
                    }
                    this.nowMilliSec = nowMilliSec;


                    entrySeekSecond(seekPosition + start, nowSec, true);

                    if (!isSendFinished)
                    {
                        if (nowSec < getFullSec())
                        {
                            setLastSec(nowSec);
                        }
                        else
                        {
                            setLastSec(0);
                        }
                    }
                }
                isHavingTopPcrtime = true;

            }
            else
            {
                //たまにバグでPCR情報が取れないことがあるので時間を足し算しておく
                if (this.nowMilliSec <= 0)
                {
                    this.pcrtime[pid].topPcrTime = pcrtime;
                }
                else if (isHavingTopPcrtime == false)
                {
                    this.pcrtime[pid].topPcrTime = TsPacket.pcrAddMsec(pcrtime, -this.nowMilliSec);

                }

            }

            if (isHavingTopPcrtime == false)
            {
                isHavingTopPcrtime = true;
                foreach (TsPMT pmt1 in pat.ServiceList.Values)
                {
                    if (0 < pmt1.PcrPid && pmt1.PcrPid < 8191 && this.pcrtime[pmt1.PcrPid].topPcrTime <= 0)
                    {
                        isHavingTopPcrtime = false;
                        break;
                    }
                }
            }

            return next - start;
        }



        protected virtual bool analyzeTot(byte[] buff, int start, int now_sec)
        {
            //TOT送信情報
            if (TsPacket.getPid(buff, start) == 0x14)
            {
                DateTime dt;
                if (TsPacket.getTotDatetime(buff, start, out dt))
                {
                    if (now_sec >= 0)
                    {
                        is_get_tot = true;
                        record_start_time = dt.AddSeconds(-now_sec);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// 動画取得日時を取得する
        /// </summary>
        /// <returns></returns>
        internal string getRecordDateTime()

        {
            if (is_get_tot)
            {
                int fullsec = getFullSec();
                if (fullsec > 0)
                {
                    DateTime endTime = record_start_time.AddSeconds(fullsec);
                    return record_start_time.ToString("yyyy/MM/dd HH:mm:ss") + " - " + endTime.ToString("HH:mm:ss");
                }
            }
            return "";
        }
        /// <summary>
        /// 同期プロパティの差分を求めます。
        /// 数値が大きい場合は送信が早く
        /// 数値が小さい場合は送信が遅すぎることになります。
        /// </summary>
        /// <returns></returns>
        protected int getSyncTimingGap()
        {
            return pcrtime[last_pcr_pid].getGap();

        }

        /// <summary>
        /// 送信のタイミングを調整します。
        /// reload_flgがtrueの時に時間差が大きい場合は送信を見送ります。
        /// </summary>
        /// <param name="reload_flg"></param>
        /// <returns>送信を見送りで再送信処理するかどうか</returns>
        protected virtual bool syncSendTiming(bool reload_flg)
        {
            int sabun = getSyncTimingGap();


            if (sabun > 4000 || sabun < -4000)
            {
                //時間差が異常値の場合
                resetSyncPcr();
                return false;
            }
            if (sabun > 10)
            {
                //時間が空いた場合は調整のためスリープするがバッファサイズ一杯の場合はデータ滞留を避けるため調整します。
                if (sabun > 30)
                {
                    if (reload_flg)
                    {
                        return true;
                    }
                }

                sabun -= 10;

                do
                {
                    Thread.Sleep(Math.Min(sabun, 10));
                    sabun -= 10;
                } while (sabun > 50 && thread_run_flag);
            }

            return false;
        }
        #endregion

        #region ts解析

        internal int getFullSec()
        {
            return getFullSec(fileLength);
        }
        /// <summary>
        /// 後方のストリームから現在の位置までの差分を求め標準時間を再演算します。
        /// </summary>
        /// <param name="nowFileLength"></param>
        /// <returns></returns>
        internal virtual int getFullSec(long nowFileLength)
        {
            if (nowFileLength == 0)
            {
                fullSec = 0;
                return 0;
            }

            if (open() == false)
            {
                return 0;
            }

            if (openingFileLength == nowFileLength)
            {
                return fullSec;
            }

            lock (objPcrTimeLock)
            {
                long msec = 0;

                if (isHavingTopPcrtime == false)
                {
                    isHavingTopPcrtime = analyzeTopPcr();
                    this.seekIndex4Sec = null;
                }

                if (isHavingTopPcrtime)
                {
                    msec = analyzeTailPcr();

                    openingFileLength = nowFileLength;

                    int lastFullSec = fullSec;
                    this.fullSec = (int)(msec / 1000);

                    if (lastFullSec != fullSec)
                    {
                        callback4ChangeFullsec();
                    }
                    reallocSeekIndex(fullSec);

                }
                else
                {
                    return 0;
                }
            }
            return fullSec;
        }



        void reallocSeekIndex(int length)
        {
            if (seekIndex4Sec != null)
            {
                long[] tmp = new long[length + 1];
                Array.Copy(seekIndex4Sec, 0, tmp, 0, Math.Min(seekIndex4Sec.Length, tmp.Length));
                seekIndex4Sec = tmp;
            }
            else
            {
                seekIndex4Sec = new long[fullSec + 1];
            }
        }




        /// <summary>
        /// PCRのトップに設定しているファイルオフセットをリセットする
        /// </summary>
        protected void resetTopPcr()
        {
            for (int j = 0; j < 8192; j++)
            {
                this.pcrtime[j].topPcrTime = 0;
            }
            isHavingTopPcrtime = false;
        }


        /// <summary>
        /// ファイル先頭方向から0x47を探してPCRの位置データを取得する
        /// </summary>
        protected virtual bool analyzeTopPcr()
        {
            resetTopPcr();

            for (int step = 0; step < 10; step++)
            {
                byte[] readByte = readArea(pcrCheckSize * step, pcrCheckSize);
                if (readByte.Length == 0)
                {
                    return false;
                }

                if (step == 0)
                {
                    ReadPacketSize = TsPacket.analyzePacketSize(readByte, 0);
                    if (!isTsFile)
                    {
                        return false;
                    }
                }


                int i = 0;
                int next = i;
                for (; i < readByte.Length - 188; i = next)
                {

                    i = checkSyncIndex(readByte, i, readByte.Length, out next, false);
                    if (i < 0)
                    {
                        break;
                    }



                    TsPacket.PacketType type = pat.push(readByte, i);

                    long pcrtime = TsPacket.getPcrtime(readByte, i);
                    if (pcrtime > 0)
                    {
                        int pid = TsPacket.getPid(readByte, i);
                        TsPMT pmt = pat.getPmt(pid);


         

                        if (this.pcrtime[pid].topPcrTime > 0)
                        {

                            if (type == TsPacket.PacketType.PCR)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            this.pcrtime[pid].topPcrTime = pcrtime;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// ファイル末尾方向から0x47を探して末尾PCR時間との差分を再生時間として格納
        /// </summary>
        /// <returns></returns>
        protected virtual long analyzeTailPcr()
        {
            long tail_pcrmsec = 0;

            long[] tail_pcrtime = new long[8192];

            for (int step = 0; step < 10; step++)
            {
                long seekPosition = getFileLength() - pcrCheckSize * (step + 1);
                byte[] readByte = readArea(seekPosition, pcrCheckSize);

                if (readByte.Length == 0)
                {
                    return 0;
                }

                for (int i = readByte.Length - ReadPacketSize; i >= 0; i -= ReadPacketSize)
                {

                    i = TsPacket.syncPacketReverse(readByte, i, 0, ReadPacketSize);
                    TsPacket.PacketType type = pat.push(readByte, i);

                    if (type == TsPacket.PacketType.PCR)
                    {

                        int pid = TsPacket.getPid(readByte, i);
                        TsPMT pmt = pat.getPmt(pid);
                        if (pmt != null && pmt.PcrPid == pid)
                        {
                            long pcrtime = TsPacket.getPcrtime(readByte, i);

                            if (pcrtime > 0)
                            {
                                if (this.pcrtime[pid].topPcrTime > 0)
                                {
                                    if (tail_pcrtime[pid] == 0)
                                    {
                                        tail_pcrtime[pid] = pcrtime;
                                    }

                                    tail_pcrmsec = TsPacket.pcr2msec(this.pcrtime[pid].topPcrTime,
                                        tail_pcrtime[pid]);

                                    entrySeekSecond(seekPosition + i, (int)(tail_pcrmsec / 1000), false);

                                    return tail_pcrmsec;
                                }
                                else
                                {
                                    tail_pcrtime[pid] = pcrtime;
                                }
                            }
                        }
                    }
                }
            }
            return tail_pcrmsec;
        }


        #endregion
        protected virtual void showError(String error, Exception ex)
        {
            CommonLog.show_error(error, ex);
        }
        protected void debugWrite(String err)
        {
#if DEBUG
            System.Diagnostics.Debug.WriteLine(err);
#endif
        }

        protected void debugWrite(String err, Exception ex)
        {
#if DEBUG
            debugWrite(err);
            debugWrite(ex.Message);
            if (ex.StackTrace != null)
            {
                debugWrite(ex.StackTrace);
            }
#endif
        }
    }
}
