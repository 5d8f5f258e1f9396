/*
 * File-backed reader for the TsReader base, plus a callback interface. A background thread reads
 * the stream block by block into a queue of clsReadBuffer, up to buffer_count blocks, and read()
 * hands them out one at a time. seek first tries to reuse a queued block that covers the target
 * and otherwise clears the queue and moves the stream. readArea reads any range without disturbing
 * the streaming position. Every stream access locks fStream, and every queue change locks
 * queBuffer. closeFile stops the thread before closing the stream.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Forms;


namespace tsfile2u
{
    interface ICallBack
    {
        void callback4SeekEnd();
        void callback4PlayStart();
        void callback4PlayEnd();
        void callback4ChangeFullsec();
    }

    class TsFileReader : TsReader
    {
        protected FileStream fStream = null;
        FileInfo fInfo = null;
        /// <summary>
        /// Rebuilds the FileInfo at most once a second so Length follows a file that is still
        /// growing. The setter does not reset that one-second timer.
        /// </summary>
        protected FileInfo FileInfo
        {
            get
            {
                // ファイルサイズを最新化したい。
                if (next_update_finfo_time < DateTime.Now
                    && fInfo != null)
                {
                    fInfo = new FileInfo(fInfo.FullName);

                    next_update_finfo_time = DateTime.Now.AddSeconds(1);
                }

                return fInfo;
            }
            set
            {
                fInfo = value;
            }
        }
        DateTime next_update_finfo_time = DateTime.Now.AddSeconds(1);

        Thread thdRead = null;
        bool thread_loop = false;
        /// <summary>
        /// Upper limit of queued blocks. The setter clamps it to at least 1, so 0 becomes 1.
        /// </summary>
        int buffer_count = 10;
        /// <summary>
        /// Set when the thread's read returns nothing. read() then sets isFileEnd, and seek,
        /// seekSec and open clear it.
        /// </summary>
        bool is_file_position_tail = false;

        internal int bufferCount
        {
            set
            {
                buffer_count = Math.Max(value, 1);
            }
        }

        /// <summary>
        /// ファイル読み込み用スレッドメソッド
        /// </summary>
        protected virtual void ReadThreadMethod()
        {
            // Each pass adds at most one block, then sleeps longer the more data is queued. While
            // a seek is pending it only pumps messages. The loop ends when thread_loop is cleared
            // or the stream is gone, and errors are reported without stopping it.
            thread_loop = true;
            isFileEnd = false;
            clearBuffer();

            while (thread_loop && fStream != null)
            {
                try
                {
                    // 待機時間
                    int wait_time = 1;
                    // A negative seek2sec means no seek is pending, so the thread fills the
                    // buffer; otherwise it only pumps messages and waits briefly on
                    // objPcrTimeLock.
                    if (seek2sec < 0)
                    {
                        //------------------------------------------------------
                        // BUFFERを上限まで貯める。
                        //------------------------------------------------------

                        // 上限まで貯める
                        int nowBufferCount = queBuffer.Count;

                        if (nowBufferCount < buffer_count)
                        { 
                            // バッファを１つ増やしてみる。
                            clsReadBuffer readBuf = new clsReadBuffer();
                            int readSize = 0;
                            // Holding the stream lock keeps readArea and seek from moving the
                            // position in the middle of this read.
                            lock (fStream)
                            {
                                readSize = readBuf.readFile(fStream, readByteSize);
                            }

                            if (readSize > 0)
                            {
                                lock (queBuffer)
                                {
                                    queBuffer.Enqueue(readBuf);
                                }
                            }
                            else
                            {
                                is_file_position_tail = true;
                            }
                        }

                        //------------------------------------------------------
                        // 待ちタイムの算出
                        //------------------------------------------------------
                        int wait_unit = nowBufferCount * readByteSize >> 20;//[MB/s]

                        if (wait_unit >= 4)
                        {
                            wait_time = 50;
                        }
                        else if (wait_unit >= 1)
                        {
                            wait_time = 20;
                        }
                        else 
                        {
                            wait_time = 2;
                        }

                        Thread.Sleep(wait_time);
                    }
                    else
                    {
                        Application.DoEvents();

                        // TryLockに10ms指定
                        if (Monitor.TryEnter(objPcrTimeLock, 10))
                        {
                            Monitor.Exit(objPcrTimeLock);
                        }
                    }
                }
                catch (Exception e)
                {
                    showError("ファイル読み込み処理でエラーが発生しました。", e);
                }
            }

            thread_loop = false;
        }

        internal override bool Start(int wait_second)
        {
            // Joins any old thread first, so a restart never runs two readers on one stream.
            // The loop flag is cleared first, or the join would wait out its 10 seconds.
            thread_loop = false;
            stopReadThread();
            bool ret = startReadThread();

            if (ret)
            {
                ret = base.Start(wait_second);

                // A failed base start stops the read thread again, so no reader runs without a
                // started player.
                if( !ret )
                {
                    Stop();
                }
            }

            return ret;
        }

        /// <summary>
        /// Starts nothing if the loop flag is already set. stopReadThread nulls thdRead, so a
        /// restart normally builds a new Thread, and a Start failure is caught and returns false.
        /// </summary>
        bool startReadThread()
        {
            bool ret = true;
            try
            {
                lock (objLockThread)
                {
                    if (!thread_loop)
                    {

                        if (thdRead == null)
                        {
                            thdRead = new Thread(new ThreadStart(ReadThreadMethod));
                        }

                        if (!thdRead.IsAlive)
                        {
                            thdRead.Start();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ret = false;
                showError("ファイル読み込みスレッド開始エラー", e);
            }

            return ret;
        }

        void stopReadThread()
        {
            lock (objLockThread)
            {
                if (thdRead != null)
                {
                    // Joining from the read thread itself would wait on itself, so that case only
                    // drops the reference.
                    if (thdRead != Thread.CurrentThread
                        && thdRead.IsAlive)
                    {
                        if (thdRead.Join(10 * 1000))
                        {
                            debugWrite("ファイル読み込みスレッド終了成功");
                        }
                        else
                        {
                            thdRead.Abort();
                            debugWrite("ファイル読み込みスレッド終了タイムアウト");
                        }
                    }

                    thdRead = null;
                }
            }
        }

        /// <summary>
        /// 読み込むファイル名を設定します。
        /// </summary>
        internal override bool setFilename(string filename)
        {
            // A different path, compared case-insensitively, closes and stops the current file
            // first. The same path only rewinds to 0. The new FileInfo is assigned after close(),
            // because closeFile sets it to null.
            FileInfo fInfo4set = new FileInfo(filename);

            if (fInfo4set.Exists)
            {
                //自分自身への代入時があれば
                if (this.FileInfo != null)
                {
                    if (fInfo4set.FullName.ToLower() != this.FileInfo.FullName.ToLower())
                    {
                        close();

                        Stop();
                    }
                    else
                    {
                        //レイトシークした状態なら、先頭に戻す。
                        seekSec(0);
                    }
                }

                this.FileInfo = fInfo4set;

                return setFilename(filename, this.FileInfo.Length);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// ファイルと全秒数のファイルサイズを再度取り直す。
        /// </summary>
        internal override long getFileLength()
        {
            if (FileInfo == null)
            {
                return 0;
            }

            //長さ情報が変わっていれば、最新の長さを返す。
            if (base.getFileLength() != FileInfo.Length)
            {
                return FileInfo.Length;
            }
            else
            {
                return base.getFileLength();
            }
        }

        /// <summary>
        /// Returns the next queued block, or null when none is ready. At the tail it marks
        /// isFileEnd. Otherwise the empty lock on fStream waits for any read in progress on the
        /// thread before returning null.
        /// </summary>
        protected override clsReadBuffer read()
        {
            try
            {
                lock (queBuffer)
                {
                    if (queBuffer.Count > 0)
                    {
                        return queBuffer.Dequeue();
                    }
                }

                if (is_file_position_tail)
                {
                    isFileEnd = true;
                }
                else if (fStream != null)
                {
                    debugWrite("読み込み待ち 開始");

                    lock (fStream)
                    {
                    }

                    debugWrite("読み込み待ち 終わり");
                }

            }
            catch (Exception e)
            {
                debugWrite("読み込みバッファ取得失敗", e);
            }
            return null;
        }

        internal override void seekSec(int sec)
        {
            base.seekSec(sec);
            is_file_position_tail = false;
        }

        /// <summary>
        /// 指定位置から読むようにシークする
        /// </summary>
        /// <param name="seek">シーク位置</param>
        /// <returns>シークした位置 (エラー時は、マイナス)</returns>
        protected override long seek(long seek)
        {
            long ret = 0;
            if (0 <= seek && seek <= getFileLength())
            {
                lock (queBuffer)
                {
                    is_file_position_tail = false;
                    
                    //バッファ内にあるかを、順番に調べる。
                    while(queBuffer.Count>0)
                    {
                        clsReadBuffer rb = queBuffer.Peek();
                        if (rb.position <= seek
                            && seek < rb.position + rb.length)
                        {
                            //バッファ内にあるので戻ります。
                            int addLength = (int)(seek - rb.position);
                            int readLength = rb.length - addLength;
                            rb.overWrite(rb.data, addLength, readLength);
                            rb.position = seek;
                            ret = rb.position;
                            break;
                        }
                        else if (rb.position > seek)
                        {
                            // バッファ内には無いのでバッファをクリアする。
                            clearBuffer();
                            break;
                        }
                        else
                        {
                            queBuffer.Dequeue();
                        }
                    }

                    //それでも、見つからなければ、シークする。
                    if (queBuffer.Count == 0)
                    {
                        // Only reached with an empty queue, so the thread's next block starts
                        // exactly at the target.
                        lock (fStream)
                        {
                            fStream.Seek(seek, SeekOrigin.Begin);
                            ret = seek;
                        }
                    }
                }

                //読み込みスレッドを開始
                if (isRun)
                {
                    startReadThread();
                }
            }

            return ret;
        }

        /// <summary>
        /// 指定位置から指定サイズ読むようにシークし、指定サイズを読み込む
        /// </summary>
        /// <param name="seek">シーク位置</param>
        /// <param name="size">読み取りサイズ</param>
        /// <returns>読み取ったデータ(エラーだった場合は、サイズ、0のデータになる)</returns>
        protected override byte[] readArea(long seek, int size)
        {
            // Saves and restores the stream position, so streaming reads continue where they were.
            // A short read is trimmed, so asking for 1,925,120 bytes 100 bytes before the end
            // returns 100 bytes. Any exception yields an empty array.
            byte[] ret;

            try
            {
                lock (fStream)
                {
                    ret = new byte[size];
                    // 元々のシーク位置を保存
                    long backup_seek = fStream.Position;

                    fStream.Seek(Math.Max(seek, 0), SeekOrigin.Begin);
                    int readSize = fStream.Read(ret, 0, size);
                    if (readSize < size)
                    {
                        byte[] sub = new byte[readSize];

                        Array.Copy(ret, sub, readSize);

                        ret = sub;
                    }

                    fStream.Seek(backup_seek, SeekOrigin.Begin);
                }

                return ret;
            }
            catch (Exception e)
            {
                debugWrite("指定位置読み込み失敗  pos=" + seek + " size=" + size, e);

                //失敗したら、強制的にGC
                GC.Collect();

                ret = new byte[0];
            }

            return ret;
        }

        protected override bool open()
        {
            if (isOpen)
            {
                return true;
            }

            if (FileInfo == null || !FileInfo.Exists)
            {
                return false;
            }

            if (fStream == null)
            {
                is_file_position_tail = false;
                // FileShare.ReadWrite lets another process keep writing the file while it is read
                // here.
                fStream = new FileStream(filename, FileMode.Open
                    , FileAccess.Read, FileShare.ReadWrite);
            }

            return base.open() && fStream != null;
        }

        protected override bool close()
        {
            closeFile();
            return base.close();
        }

        /// <summary>
        /// ただ、ファイルを閉じます。
        /// </summary>
        internal void closeFile()
        {
            thread_loop = false;
            stopReadThread();

            if (fStream != null)
            {
                fStream.Close();
                fStream = null;
            }
            FileInfo = null;
            filename = "";

            clearBuffer();
        }

        protected override void clearBuffer()
        {
            lock (queBuffer)
            {
                queBuffer.Clear();
            }
        }

        internal override int getNowBufferCount()
        {
            return queBuffer.Count;
        }

        Queue<clsReadBuffer> queBuffer = new Queue<clsReadBuffer>();
        object objLockThread = new object();
    }
}
