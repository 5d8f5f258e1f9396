/*
 * Collects transport-stream files into a list, analyses each one on a BackgroundWorker, and splits
 * the selected files one after another into a chosen output folder. When files are added, each
 * dropped or chosen path is expanded into individual files by addDirectory. The worker then runs
 * analyzeFile for each file, which stores a ClassTsDivideFile in hshHasFiles and queues a
 * ListViewItem in queAddFile, and ProgressChanged drains that queue on the UI thread. Splitting
 * begins in startDivide, which sets log_file; a non-null log_file is what isDividing tests.
 * divideFile then starts the reader on the next path, timer1 polls it, and
 * stopDivide/stopDivideMain log the result and either chain to the next file or reset all batch
 * state. Settings come from an ini file beside the executable, are read at construction and
 * written back when the form closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using privono;
using tsfile2u;

namespace TsDivide
{
    /// <summary>
    /// メインフォーム
    /// </summary>
    public class MainForm : Form
    {
        #region サブクラス
        /// <summary>
        /// UIスレッド用のデリゲート(分割完了用)
        /// </summary>
        private delegate void delStopDivide();
        #endregion

        /// <summary>
        /// Restored to the title bar when a batch ends; divideFile builds the running title from a
        /// "[n/total]" counter and this text.
        /// </summary>
        private const string default_title = "TsDivide";
        IContainer components = null;   // 破棄するコンポーネントが無い場合もnull入れとかないと怒られる。
        System.Windows.Forms.OpenFileDialog ofdFile;
        System.Windows.Forms.Button btnStart;
        System.Windows.Forms.Button btnAddFile;
        System.Windows.Forms.FolderBrowserDialog fbdOutput;
        System.Windows.Forms.ColumnHeader NameColumn;
        System.Windows.Forms.ColumnHeader DateColumn;
        System.Windows.Forms.ColumnHeader SizeColumn;
        System.Windows.Forms.ColumnHeader TimeColumn;
        System.Windows.Forms.ColumnHeader FullPathColumn;
        System.Windows.Forms.ColumnHeader AlertColumn;
        System.Windows.Forms.ColumnHeader TopServiceColumn;
        System.Windows.Forms.ColumnHeader TailServiceColumn;
        System.Windows.Forms.Button btnDelete;
        /// <summary>
        /// Elsewhere the code reads SubItems[0] of each row as the full path (the zero-width first
        /// column) and SubItems[2] as the byte size with thousands separators.
        /// </summary>
        System.Windows.Forms.ListView lstFileList;
        System.Windows.Forms.Label lblMessage;
        /// <summary>
        /// Ticks every 500 ms while a split is running; it polls the reader rather than the reader
        /// calling back into the form.
        /// </summary>
        System.Windows.Forms.Timer timer1;
        System.Windows.Forms.ProgressBar progressBar1;
        System.Windows.Forms.Label lblProgress;
        /// <summary>
        /// RunWorkerAsync is called only from addFiles, so this worker does file analysis; the
        /// split itself is driven by reader and timer1.
        /// </summary>
        System.ComponentModel.BackgroundWorker backgroundWorker1;
        System.Windows.Forms.Button btnSetting;

        #region Disposeメソッド
        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose( bool disposing )
        {
            // timer1 was created with this container, so disposing components also releases the
            // timer.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }
        #endregion

        #region フォーム コード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
			this.components = new System.ComponentModel.Container();
			this.ofdFile = new System.Windows.Forms.OpenFileDialog();
			this.NameColumn = new System.Windows.Forms.ColumnHeader();
			this.DateColumn = new System.Windows.Forms.ColumnHeader();
			this.SizeColumn = new System.Windows.Forms.ColumnHeader();
			this.TimeColumn = new System.Windows.Forms.ColumnHeader();
			this.FullPathColumn = new System.Windows.Forms.ColumnHeader();
			this.lstFileList = new System.Windows.Forms.ListView();
			this.TopServiceColumn = new System.Windows.Forms.ColumnHeader();
			this.TailServiceColumn = new System.Windows.Forms.ColumnHeader();
			this.AlertColumn = new System.Windows.Forms.ColumnHeader();
			this.btnStart = new System.Windows.Forms.Button();
			this.btnAddFile = new System.Windows.Forms.Button();
			this.fbdOutput = new System.Windows.Forms.FolderBrowserDialog();
			this.btnDelete = new System.Windows.Forms.Button();
			this.lblMessage = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.lblProgress = new System.Windows.Forms.Label();
			this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
			this.btnSetting = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// ofdFile
			// 
			this.ofdFile.Filter = "tsファイル|*.ts";
			this.ofdFile.Multiselect = true;
			this.ofdFile.Title = "ファイル読み込み";
			// 
			// NameColumn
			// 
			this.NameColumn.Text = "名前";
			this.NameColumn.Width = 235;
			// 
			// DateColumn
			// 
			this.DateColumn.Text = "録画日時";
			this.DateColumn.Width = 130;
			// 
			// SizeColumn
			// 
			this.SizeColumn.Text = "サイズ";
			this.SizeColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.SizeColumn.Width = 100;
			// 
			// TimeColumn
			// 
			this.TimeColumn.Text = "PCR時間";
			this.TimeColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.TimeColumn.Width = 70;
			// 
			// FullPathColumn
			// 
			this.FullPathColumn.Text = "フルパス";
			this.FullPathColumn.Width = 0;
			// 
			// lstFileList
			// 
			this.lstFileList.AllowDrop = true;
			this.lstFileList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.lstFileList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						   this.FullPathColumn,
																						   this.NameColumn,
																						   this.SizeColumn,
																						   this.DateColumn,
																						   this.TimeColumn,
																						   this.TopServiceColumn,
																						   this.TailServiceColumn,
																						   this.AlertColumn});
			this.lstFileList.FullRowSelect = true;
			this.lstFileList.GridLines = true;
			this.lstFileList.Location = new System.Drawing.Point(-1, -1);
			this.lstFileList.Name = "lstFileList";
			this.lstFileList.ShowItemToolTips = true;
			this.lstFileList.Size = new System.Drawing.Size(833, 123);
			this.lstFileList.TabIndex = 307;
			this.lstFileList.UseCompatibleStateImageBehavior = false;
			this.lstFileList.View = System.Windows.Forms.View.Details;
			this.lstFileList.SelectedIndexChanged += new System.EventHandler(this.lstFileList_SelectedIndexChanged);
			this.lstFileList.DragDrop += new System.Windows.Forms.DragEventHandler(this.lstFileList_DragDrop);
			this.lstFileList.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lstFileList_ColumnClick);
			this.lstFileList.DragEnter += new System.Windows.Forms.DragEventHandler(this.lstFileList_DragEnter);
			// 
			// TopServiceColumn
			// 
			this.TopServiceColumn.Text = "先頭サービス";
			this.TopServiceColumn.Width = 100;
			// 
			// TailServiceColumn
			// 
			this.TailServiceColumn.Text = "末尾サービス";
			this.TailServiceColumn.Width = 100;
			// 
			// AlertColumn
			// 
			this.AlertColumn.Text = "混在率";
			this.AlertColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// btnStart
			// 
			this.btnStart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnStart.Enabled = false;
			this.btnStart.Location = new System.Drawing.Point(746, 148);
			this.btnStart.Name = "btnStart";
			this.btnStart.Size = new System.Drawing.Size(74, 22);
			this.btnStart.TabIndex = 308;
			this.btnStart.Text = "分割実行";
			this.btnStart.UseVisualStyleBackColor = true;
			this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
			// 
			// btnAddFile
			// 
			this.btnAddFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnAddFile.Location = new System.Drawing.Point(12, 123);
			this.btnAddFile.Name = "btnAddFile";
			this.btnAddFile.Size = new System.Drawing.Size(86, 22);
			this.btnAddFile.TabIndex = 309;
			this.btnAddFile.Text = "ファイル追加";
			this.btnAddFile.UseVisualStyleBackColor = true;
			this.btnAddFile.Click += new System.EventHandler(this.btnAddFile_Click);
			// 
			// fbdOutput
			// 
			this.fbdOutput.Description = "出力先のフォルダを選んでください。";
			this.fbdOutput.RootFolder = System.Environment.SpecialFolder.MyComputer;
			// 
			// btnDelete
			// 
			this.btnDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnDelete.Location = new System.Drawing.Point(12, 147);
			this.btnDelete.Name = "btnDelete";
			this.btnDelete.Size = new System.Drawing.Size(86, 22);
			this.btnDelete.TabIndex = 310;
			this.btnDelete.Text = "リストから除外";
			this.btnDelete.UseVisualStyleBackColor = true;
			this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
			// 
			// lblMessage
			// 
			this.lblMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.lblMessage.AutoSize = true;
			this.lblMessage.Location = new System.Drawing.Point(104, 133);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(69, 12);
			this.lblMessage.TabIndex = 311;
			this.lblMessage.Text = "　　　　　　　　";
			// 
			// timer1
			// 
			this.timer1.Interval = 500;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// progressBar1
			// 
			this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar1.Location = new System.Drawing.Point(104, 148);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(375, 19);
			this.progressBar1.TabIndex = 312;
			// 
			// lblProgress
			// 
			this.lblProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.lblProgress.AutoSize = true;
			this.lblProgress.Location = new System.Drawing.Point(485, 151);
			this.lblProgress.Name = "lblProgress";
			this.lblProgress.Size = new System.Drawing.Size(155, 12);
			this.lblProgress.TabIndex = 313;
			this.lblProgress.Text = "**,***,***,***/**,***,***,***";
			// 
			// backgroundWorker1
			// 
			this.backgroundWorker1.WorkerReportsProgress = true;
			this.backgroundWorker1.WorkerSupportsCancellation = true;
			this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
			this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
			this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
			// 
			// btnSetting
			// 
			this.btnSetting.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSetting.Location = new System.Drawing.Point(666, 148);
			this.btnSetting.Name = "btnSetting";
			this.btnSetting.Size = new System.Drawing.Size(74, 22);
			this.btnSetting.TabIndex = 314;
			this.btnSetting.Text = "設定";
			this.btnSetting.UseVisualStyleBackColor = true;
			this.btnSetting.Click += new System.EventHandler(this.btnSetting_Click);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(832, 171);
			this.Controls.Add(this.btnSetting);
			this.Controls.Add(this.lblProgress);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.lblMessage);
			this.Controls.Add(this.btnDelete);
			this.Controls.Add(this.btnAddFile);
			this.Controls.Add(this.btnStart);
			this.Controls.Add(this.lstFileList);
			this.MinimumSize = new System.Drawing.Size(400, 150);
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "TsDivide";
			this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();

        }
        #endregion

        #region 内部処理
        /// <summary>
        /// 分割実行中か
        /// </summary>
        private bool isDividing { get { return log_file != null; } }
        /// <summary>
        /// 登録されているファイル情報
        /// キー：フルパス
        /// 値  ：ClassTsDivideFile
        /// </summary>
        private Hashtable hshHasFiles = new Hashtable();

        /// <summary>
        /// リストに追加するファイルの一時格納キュー
        /// </summary>
        private Queue<ListViewItem> queAddFile = new Queue<ListViewItem>();

        /// <summary>
        /// ログ出力ファイル名
        /// </summary>
        String log_file = null;
        /// <summary>
        /// tsファイル読み込みクラス
        /// </summary>
        TsDivideReader reader = null;
        /// <summary>
        /// 分割対象ファイル一覧
        /// </summary>
        String[] divide_files = null;
        /// <summary>
        /// 現在処理中の分割対象ファイルインデックス
        /// </summary>
        int divide_index = 0;
        /// <summary>
        /// 閉じようとしているか
        /// </summary>
        bool is_closing = false;
        /// <summary>
        /// iniファイル振りパス
        /// </summary>
        string ini_path;

        /// <summary>
        /// 混在率などの解析を行わない
        /// </summary>
        private bool NoAnalyze = false;

        /// <summary>
        /// サービス混在時に分割を行うか
        /// </summary>
        private bool DivideService = true;
        /// <summary>
        /// PCRが飛んだ場合に分割を行うか
        /// </summary>
        private bool DividePcr = true;
        /// <summary>
        /// TOTが飛んだ場合に分割を行うか
        /// </summary>
        private bool DivideTot = true;

        /// <summary>
        /// InitializeComponent must run before loadIni, because loadIni reads MinimumSize and the
        /// designer column widths as bounds and defaults.
        /// </summary>
        public MainForm()
        {
            // デザイナ画面で設定する値を指定します。
            InitializeComponent();

            // 設定ファイルの名前をセットし、読み込んでみる
            ini_path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),
                "TsDivide.ini");
            // ini_path has to be set first; loadIni and saveIni both read it.
            loadIni();

            // 初期表示
            setProgressFiles(0, 0);

            // DoubleBufferedの強制書き換え
            // （リストのちらつき防止）
            // DoubleBuffered is a protected member declared on Control, so it can only be switched
            // on from outside the control through reflection. Setting it on the list reduces
            // flicker while many rows are added.
            PropertyInfo pi = typeof(Control).GetProperty("DoubleBuffered",
                BindingFlags.NonPublic | BindingFlags.Instance);
            pi.SetValue(lstFileList, true, null);
        }

        /// <summary>
        /// フォーム終了時の処理
        /// （分割実行中だったら、終了させない）
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing during a split asks first; answering No cancels the close and leaves the
            // split running.
            if (isDividing)
            {
                if (MessageBox.Show("分割実行中です。\r\n中断して終了しますか？", "分割実行中",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) e.Cancel = true;
            }
            // Reached when the close goes ahead, whether or not a split was running.
            if (!e.Cancel)
            {
                // Set before anything else so the worker loop and its
                // ProgressChanged/RunWorkerCompleted handlers stop touching controls that are
                // being torn down; the split is then stopped with fromWindow true so it does not
                // chain to the next file.
                is_closing = true;
                backgroundWorker1.CancelAsync();

                // 設定を保存
                saveIni();

                // 分割処理の中断
                stopDivide(true);
            }
        }
        #endregion

        #region ファイル追加
        /// <summary>
        /// 「ファイル追加」ボタン押下時イベント処理
        /// </summary>
        private void btnAddFile_Click(object sender, EventArgs e)
        {
            // Multiselect is on, so FileNames can hold several paths.
            if (ofdFile.ShowDialog() == DialogResult.OK)
            {
                addFiles(ofdFile.FileNames);
            }
        }

        /// <summary>
        /// OpenFileDialog経由でのファイル追加処理
        /// </summary>
        /// <param name="files"></param>
        private void addFiles(string[] files)
        {
            // 各種ボタン、リストを操作不可にする
            changeEnable(false);

            // Controls stay disabled from here until RunWorkerCompleted calls changeEnable(true).
            lock (lstFileList)
            {
                // フォルダの再帰
                ArrayList filesAry = new ArrayList();
                foreach (string path in files)
                {
                    // Every argument is expanded into one shared list, so a dropped folder
                    // contributes all files beneath it.
                    addDirectory(path, filesAry);
                }
                // The total is set before the worker starts because ProgressChanged passes max -1
                // and relies on this Maximum.
                setProgressFiles(0, filesAry.Count);
                // The argument is a string[], which DoWork casts back.
                backgroundWorker1.RunWorkerAsync(filesAry.ToArray(typeof(String)));
            }
        }
        /// <summary>
        /// パスを再帰的に検索し、配列に追加する
        /// </summary>
        /// <param name="path"></param>
        private string[] addDirectory(string path, ArrayList ary)
        {
            // Recursive calls pass the same list, so all files accumulate in one ArrayList.
            if (ary == null) ary = new ArrayList();
            // Files of a folder come first, then each subfolder depth-first: folder A holding a.ts
            // and subfolder B with b.ts yields A\a.ts, A\B\b.ts. Every file is taken regardless of
            // extension; analyzeFile later drops those judged not to be TS.
            if (Directory.Exists(path))
            {
                DirectoryInfo di = new DirectoryInfo(path);
                foreach (FileInfo f in di.GetFiles())
                {
                    ary.Add(f.FullName);
                }
                foreach (DirectoryInfo d in di.GetDirectories())
                {
                    addDirectory(d.FullName, ary);
                }
            }
            else if (File.Exists(path))
            {
                // A path that is neither a file nor a directory adds nothing.
                ary.Add(path);
            }
            return (String[])ary.ToArray(typeof(String));
        }

        /// <summary>
        /// バックグラウンドスレッドでの処理
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            string[] fileNames = (string[])e.Argument;

            int progress = 0;
            // ファイル名を順に解析
            foreach (string path in fileNames)
            {
                // Progress is reported before the file is analysed, so the value is the count
                // already finished, not a percentage; the path travels as UserState.
                backgroundWorker1.ReportProgress(progress++, path);

                // ファイル読みこみ
                analyzeFile(path);

                // フォーム終了
                if (is_closing || e.Cancel) break;
            }
            // A final report drains the item queued for the last file and moves the bar to the
            // full count.
            backgroundWorker1.ReportProgress(progress, "");
        }

        /// <summary>
        /// バックスラウンドスレッド内からのリスト更新
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // フォーム終了
            if (is_closing) return;

            // フォーム更新（リスト追加）
            lock (queAddFile)
            {
                // analyzeFile fills this queue on the worker thread; the shared lock keeps enqueue
                // and dequeue from overlapping.
                while (queAddFile.Count > 0)
                {
                    lstFileList.Items.Add(queAddFile.Dequeue());
                }
            }
            // UserState is the path being analysed, or empty on the final report.
            lblMessage.Text = "解析中：" + e.UserState.ToString();
            // max -1 keeps the Maximum set by addFiles.
            setProgressFiles(e.ProgressPercentage, -1);
        }

        /// <summary>
        /// バックグラウンドワーカー完了時処理
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // フォーム終了
            if (is_closing) return;

            // ボタン・リスト等が操作可能に
            lblMessage.Text = "";
            // Resets the bar and clears the label, then hands control back to the user.
            setProgressFiles(0, 0);
            changeEnable(true);
        }

        /// <summary>
        /// ファイル読み込み処理
        /// </summary>
        private void analyzeFile(String path)
        {
            // A path already registered is skipped, so adding the same file twice lists it once.
            if (hshHasFiles.ContainsKey(path)) return;
            Application.DoEvents();

            // With NoAnalyze set, the flag is passed through to the file object.
            ClassTsDivideFile classFile = new ClassTsDivideFile(path, NoAnalyze);
            // Non-TS files are not registered, so adding them again repeats the check.
            if (classFile.ShuffleLevel == SHUFFLE_LEVEL.LvX_NO_TS_FILE) return;
            // Registered before the length test, so a zero-length file is remembered but never
            // shown, and later adds of it are skipped.
            hshHasFiles.Add(path, classFile);

            if (classFile.FileLength > 0)
            {
                // getData supplies the column texts in list order; the path must stay first for
                // the SubItems[0] lookups.
                string[] values = classFile.getData();
                // リストに追加
                ListViewItem item = new ListViewItem(values);
                lock (queAddFile)
                {
                    queAddFile.Enqueue(item);
                }
            }
        }

        /// <summary>
        /// ファイル単位でのプログレスバーの状態をセット
        /// </summary>
        /// <param name="now">現在処理中の番号（総数がわからない場合はマイナス値指定）</param>
        /// <param name="max">総ファイル数（初期化の場合0／未確定の場合はマイナス値を指定）</param>
        private void setProgressFiles(int now, int max)
        {
            // max 0 resets: the label is cleared, Maximum is 1 and Value is 0.
            if (max == 0)
            {
                // 初期化
                lblProgress.Text = "";
                progressBar1.Maximum = 1;
                progressBar1.Value = 0;
                return;
            }
            else if (max < 0)
            {
                // 総ファイル数不明
                lblProgress.Text = now + "/" + (progressBar1.Maximum);
                // With max negative the existing Maximum is kept; now 3 against a Maximum of 10
                // shows "3/10".
                progressBar1.Value = now;
                return;
            }

            // Known total, e.g. now 0 and max 5 shows "0/5".
            lblProgress.Text = now + "/" + max;
            if (progressBar1.Maximum != max)
            {
                progressBar1.Maximum = max;
            }
            progressBar1.Value = now;
        }

        /// <summary>
        /// 分割ファイルごとのプログレスバーの状態をセット
        /// </summary>
        /// <param name="now">現在のファイル位置</param>
        /// <param name="max">ファイルサイズ</param>
        private void setProgressSize(long now, long max)
        {
            // Both numbers are right-aligned in 14 characters with group separators, e.g. "
            // 1,048,576/".
            lblProgress.Text = String.Format("{0,14:N0}", now) + "/"
                + String.Format("{0,14:N0}", max);

            // Shifting by 20 divides by 1,048,576 so sizes fit in the bar's int range: a
            // 3,221,225,472-byte file gives 3072. Files under 1 MiB give a Maximum of 0.
            int nowInt = (int)(now >> 20);  // 約1Mで割る
            int maxInt = (int)(max >> 20);  // 約1Mで割る

            if (progressBar1.Maximum != maxInt)
            {
                progressBar1.Maximum = maxInt;
            }

            // Maximum is updated before Value because ProgressBar rejects a Value above Maximum.
            progressBar1.Value = nowInt;
        }
        #endregion

        #region 分割実行
        /// <summary>
        /// 「分割実行」ボタン押下時イベント捕捉
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            // While splitting, the button acts as an abort; answering No leaves the split running.
            if (isDividing)
            {
                if (MessageBox.Show("分割実行中です。\r\n中断しててよろしいですか？", "分割実行中",
                    MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // 分割中だった場合は中止する
                    stopDivide(true);
                    // Aborting uses fromWindow true, so no further file in the batch is started.
                    return;
                }
            }
            else if (startDivide())
            {
                // The caption changes only if a file actually started.
                btnStart.Text = "中断";
            }
        }

        /// <summary>
        /// 分割実行開始処理
        /// </summary>
        /// <returns>分割を実行したか</returns>
        private bool startDivide()
        {
            // Setting log_file inside this method is what turns isDividing on. The log is placed
            // beside the executable and named "divide" plus a yyyyMMdd-HHmmss timestamp.
            bool ret = false;
            // 分割処理中は各種ボタン、リストを操作不可にする
            changeEnable(false);

            //出力先フォルダを指定する
            if (fbdOutput.ShowDialog() == DialogResult.OK)
            {
                // The full path of each selected row is copied, in SelectedItems order.
                lock (lstFileList)
                {
                    divide_files = new String[lstFileList.SelectedItems.Count];
                    int idx = 0;
                    foreach (ListViewItem item in lstFileList.SelectedItems)
                    {
                        divide_files[idx] = item.SubItems[0].Text;
                        idx++;
                    }
                }

                //ログファイルを出力先フォルダにセットする
                log_file = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "divide"
                    + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");

                // 実行開始 (false when the batch has already ended)
                ret = divideFile();
            }
            // If the folder dialog was accepted, log_file is set by now, so changeEnable leaves
            // only btnStart enabled as the abort button; if it was cancelled, the normal controls
            // come back.
            changeEnable(true);
            return ret;
        }

        /// <summary>
        /// ファイル分割処理
        /// -分割できたら、trueを返す
        /// -分割できなかったら、falseを返す
        /// </summary>
        private bool divideFile()
        {
            // divide_index is incremented before the file is used, so with 3 files the title reads
            // [1/3], [2/3], [3/3]; a fourth call ends the batch here.
            if (divide_index >= divide_files.Length)
            {
                //終了処理
                stopDivide(false);
                return false;
            }
            String path = divide_files[divide_index];
            divide_index++;
            string divideCountString = "["+divide_index+"/"+ divide_files.Length +"]";
            this.Text = "分割実行中 " + divideCountString + " - " + default_title + " - ";
            printLog("分割処理を開始します。\r\n" + path, true);
            //------------------------------------------------------
            //ここから、分割処理
            //------------------------------------------------------

            if (!File.Exists(path))
            {
                //ファイルが存在しない
                printLog("ファイルが存在しません。\r\n" + path, true);
                // A missing file is logged and skipped by recursing to the next one; each
                // consecutive skip adds a stack frame.
                return divideFile();
            }

            // ファイルサイズを取得
            FileInfo finfo = new System.IO.FileInfo(path);
            if (finfo == null || !finfo.Exists)
            {
                printLog("ファイルが存在しません。\r\n" + path, true);
                return divideFile();
            }

            //ファイル読み込み＆分割用レシーバをセットする
            if (reader == null)
            {
                // One reader is kept for the whole batch; stopDivideMain nulls it, so the next
                // batch creates a new one.
                reader = new TsDivideReader();
            }
            reader.setFilename(path);
            // Each file gets a new writer whose base name is the source file name inside the
            // chosen folder.
            TsFileDivideWriter wr = new TsFileDivideWriter();
            wr.setFilename(Path.Combine(fbdOutput.SelectedPath, Path.GetFileName(path)));
            reader.TsSender = wr;
            // The current settings are applied per file, so changes made before a batch take
            // effect on its next file.
            reader.setDivideRule(DivideService, DividePcr, DivideTot);
            // isTsFile is checked after setFilename; a non-TS file is logged and skipped.
            if (!reader.isTsFile)
            {
                printLog("tsファイルではないので、分割実行できません。\r\n" + path, true);
                return divideFile(); //次のファイルへ
            }

            // ドライブの空き容量チェック
            DriveInfo drive = new System.IO.DriveInfo(fbdOutput.SelectedPath);
            // The whole input size is compared with the free space on the output drive; a shortage
            // stops the entire batch rather than skipping the file.
            if (reader.getFileLength() > drive.AvailableFreeSpace)
            {
                printLog("出力先の空き容量が足りません。\r\n出力先：" + fbdOutput.SelectedPath + "\r\n" + path, true);
                stopDivide(true);
                return false;
            }

            lblMessage.Text = divideCountString + "分割中：" + Path.GetFileName(path);
            // The bar switches to byte progress, the reader starts from offset 0, and timer1 takes
            // over monitoring.
            setProgressSize(0, reader.getFileLength());
            reader.Start(0);
            timer1.Start();
            return true;
        }

        /// <summary>
        /// ログファイルへの書き込みを行う
        /// </summary>
        /// <param name="log"></param>
        internal void printLog(string log, bool settime)
        {
            // Nothing is written when no batch is running.
            if (log_file != null)
            {
                if (settime) log = DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss]\r\n") + log;
                log += "\r\n";
                int i;
                // Up to 10 attempts. After each failure the user is asked whether to retry; No
                // drops this entry.
                for (i = 0; i < 10; i++)
                {
                    try
                    {
                        System.IO.File.AppendAllText(log_file, log, Encoding.UTF8);
                    }
                    catch (Exception e)
                    {
                        if (MessageBox.Show("ログ出力に失敗しました。\r\nリトライしますか？\r\n\r\n" + e.Message,
                            "ログ出力失敗", MessageBoxButtons.YesNo) == DialogResult.No)
                        {
                            break;
                        }
                        continue;
                    }
                    // Success ends the loop after one write.
                    break;
                }
            }
        }
        #endregion

        #region リストの操作
        /// <summary>
        /// 各種ボタンを操作可能に設定
        /// </summary>
        private void changeEnable(bool enable)
        {
            // enable false disables everything. While dividing, only btnStart can be enabled, so
            // it works as the abort button.
            lstFileList.Enabled = (enable && !isDividing);
            btnSetting.Enabled = (enable && !isDividing);
            btnAddFile.Enabled = lstFileList.Enabled;
            btnDelete.Enabled = (enable && (lstFileList.SelectedItems.Count > 0) && !isDividing);
            btnStart.Enabled = (enable && ((lstFileList.SelectedItems.Count > 0) || isDividing));
        }

        /// <summary>
        /// 選択項目が変わった時に呼び出される
        /// </summary>
        private void lstFileList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Here the buttons follow the selection alone, without consulting isDividing.
            btnStart.Enabled = (lstFileList.SelectedItems.Count > 0);
            btnDelete.Enabled = (lstFileList.SelectedItems.Count > 0);

            // During a split the label shows byte progress, so the selection total is shown only
            // when idle.
            if (!isDividing)
            {
                //選択時の合計値でも表示してみる
                long vals = 0;
                foreach (ListViewItem item in lstFileList.SelectedItems)
                {
                    Int64 val = 0;
                    // Separators are removed before parsing, so "1,234" counts as 1234; texts that
                    // fail to parse are left out of the total.
                    if (Int64.TryParse(item.SubItems[2].Text.Replace(",",""), out val))
                    {
                        vals += val;
                    }
                }
                lblProgress.Text = "合計：" + String.Format("{0,14:N0} byte", vals);
            }
        }

        /// <summary>
        /// ファイルリストを削除する
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e)
        {
            // Removing the path from hshHasFiles lets the same file be added again later.
            foreach (ListViewItem item in this.lstFileList.SelectedItems)
            {
                item.Remove();
                hshHasFiles.Remove(item.SubItems[0].Text);
            }
        }

        /// <summary>
        /// リストのクリックごとに並び替え設定をセットする
        /// </summary>
        private void lstFileList_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Assigning a new sorter makes the ListView sort again, using the clicked column
            // index.
            lstFileList.ListViewItemSorter = new ListViewItemComparer(e.Column);
        }

        /// <summary>
        /// ドラッグ＆ドロップ処理クリック
        /// </summary>
        private void lstFileList_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, shown with the copy cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            else e.Effect = DragDropEffects.None;
        }
        /// <summary>
        /// リストへのドロップ時処理
        /// </summary>
        private void lstFileList_DragDrop(object sender, DragEventArgs e)
        {
            // Dropped files and folders take the same path as the dialog, including folder
            // expansion.
            string[] fileName = (string[])e.Data.GetData(DataFormats.FileDrop, false);
            addFiles(fileName);
        }
        #endregion

        #region 分割処理完了
        /// <summary>
        /// 分割処理停止
        /// </summary>
        /// <param name="fromWindow">終了ボタン押下 or フォーム閉じる時</param>
        private void stopDivide(bool fromWindow)
        {
            // On the UI thread the stop runs directly. From any other thread a helper thread
            // marshals it, so the calling thread does not wait for the UI thread.
            if (!btnStart.InvokeRequired)
            {
                //直接コール
                stopDivideMain(fromWindow);
            }
            else
            {
                try
                {
                    //デリゲートを作成
                    ThreadStart ts = delegate
                    {
                        //delegate内での処理
                        MainForm.delStopDivide es = delegate
                        {
                            stopDivideMain(fromWindow);
                        };
                        try
                        {
                            // Invoke blocks only the helper thread until stopDivideMain has run on
                            // the UI thread.
                            this.Invoke(es);
                        }
                        catch (Exception e)
                        {
                            // Failures are written only to the debug log; the split state is then
                            // left as it was.
                            CommonLog.write_debug("デリゲート失敗１", e);
                        }
                    };
                    //スレッドを作成
                    Thread t = new Thread(ts);
                    t.Start();
                }
                catch (Exception e)
                {
                    CommonLog.write_debug("デリゲート失敗２", e);
                }
            }
        }
        /// <summary>
        /// 分割処理停止
        /// </summary>
        /// <param name="fromWindow">終了ボタン押下 or フォーム閉じる時</param>
        private void stopDivideMain(bool fromWindow)
        {
            // The timer is stopped first so no tick polls the reader during teardown.
            timer1.Stop();
            // With no reader (no file started), the method goes straight to the reset below.
            if (reader != null)
            {
                // The reader has closed its file by now, so the size is taken from the file itself.
                FileInfo divided = new FileInfo(divide_files[divide_index - 1]);
                // If the source file has disappeared, its size counts as 0.
                long file_size = divided.Exists ? divided.Length : 0;
                // The reader is stopped before its divide log and count are read.
                reader.Stop();
                // 分割したファイル数をチェックしてみる
                // （ファイルサイズが小さい場合、分割したファイルがずれる場合があるため）
                long out_size = 0;
                string divide_path;
                // Each entry is logged indented, including its inner lines. If it names a file
                // that exists in the output folder, that file's length is added to out_size; path
                // errors are ignored.
                foreach (string des in reader.getDivideLog())
                {
                    printLog("\t" + des.Replace("\r\n", "\r\n\t"), false);
                    try
                    {
                        divide_path = System.IO.Path.Combine(fbdOutput.SelectedPath, des);
                        if (System.IO.File.Exists(divide_path))
                        {
                            System.IO.FileInfo finfo = new System.IO.FileInfo(divide_path);
                            out_size += finfo.Length;
                        }
                    }
                    catch { }
                }
                printLog("分割を終了しました。（分割数 " + reader.getDivideCount() + "）", true);

                // Discarded bytes are input minus output, e.g. 1,000,000 in and 990,000 out logs
                // 10,000.
                printLog("\t分割前サイズ：" + String.Format("{0,14:N0}", file_size) + " byte"
                    + "\r\n\t分割後サイズ：" + String.Format("{0,14:N0}", out_size) + " byte"
                    + "\r\n\t廃棄データ　：" + String.Format("{0,14:N0}", (file_size - out_size)) + " byte\r\n", false);

                //次のファイル
                if (divide_index < divide_files.Length && !fromWindow)
                {
                    divideFile();
                    return;
                }
            }

            //後処理
            reader = null;
            // The rest restores the idle state: title, batch list, index, bar, label and button
            // caption.
            this.Text = default_title;
            divide_files = null;
            divide_index = 0;
            setProgressFiles(0, 0);
            lblMessage.Text = "";
            btnStart.Text = "分割実行";

            //他のスレッドからコールされた場合に備えて退避
            String tmp_file = log_file;
            // log_file is cleared before changeEnable so that isDividing is false and the controls
            // are re-enabled.
            log_file = null;
            changeEnable(true);
            // 正常終了時はログを開く
            // (Mono's shell execute hands no document to a viewer, so on Unix the log goes to xdg-open.)
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            // The log is opened whenever a batch had been running, aborted ones included.
            if (tmp_file != null) Process.Start(unix ? "xdg-open" : tmp_file, unix ? "\"" + tmp_file + "\"" : "");

        }

        /// <summary>
        /// 分割処理用タイマー
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // The timer is stopped while the tick runs and restarted at the end only if a split is
            // still active.
            timer1.Stop();
            // A finished file goes through stopDivide(false), which logs it and starts the next
            // one if any remain.
            if (reader.isSendFinished)
            {
                stopDivide(false);
            }
            else
            {
                long size = reader.getFileLength();
                // A length of 0 ends the current file instead of showing progress.
                if (size > 0)
                {
                    setProgressSize(reader.getNowFilePosition(), size);
                }
                else
                {
                    // ファイルサイズが取れなかった場合の対策
                    stopDivide(false);
                }
            }
            // After a stop the batch may be over. If stopDivide chained to the next file,
            // divideFile has already restarted the timer and Start below keeps it running.
            if (!isDividing)
            {
                timer1.Stop();
                return;
            }
            timer1.Start();
        }
        #endregion

        #region INI処理用
        /// <summary>
        /// iniファイルから設定を読み込む
        /// </summary>
        internal void loadIni()
        {
            // All settings live under a section named after the product.
            string section = Application.ProductName;

            // 位置
            Width = CommonMethod.mathRange(IniFileHandler.GetPrivateProfileInt(section, "WindowWidth", 840, ini_path), MinimumSize.Width, Screen.PrimaryScreen.WorkingArea.Width);
            // Width and height default to 840x200 and pass through CommonMethod.mathRange between
            // MinimumSize and the primary working area.
            Height = CommonMethod.mathRange(IniFileHandler.GetPrivateProfileInt(section, "WindowHeight", 200, ini_path), MinimumSize.Height, Screen.PrimaryScreen.WorkingArea.Height);
            // The position is bounded by the working area minus the already-set size. For example,
            // a work area 1920 wide with Width 840 bounds X to 0..1080.
            int x = CommonMethod.mathRange(IniFileHandler.GetPrivateProfileInt(section, "Location_X", 0, ini_path), 0, Screen.PrimaryScreen.WorkingArea.Width - Width);
            int y = CommonMethod.mathRange(IniFileHandler.GetPrivateProfileInt(section, "Location_Y", 0, ini_path), 0, Screen.PrimaryScreen.WorkingArea.Height - Height);
            Location = new Point(x, y);


            // カラム幅
            NameColumn.Width = Math.Max(1, IniFileHandler.GetPrivateProfileInt(section, "NameColumn", NameColumn.Width, ini_path));
            // Column widths are kept at 1 or more, defaulting to the designer widths.
            DateColumn.Width = Math.Max(1, IniFileHandler.GetPrivateProfileInt(section, "DateColumn", DateColumn.Width, ini_path));
            SizeColumn.Width = Math.Max(1, IniFileHandler.GetPrivateProfileInt(section, "SizeColumn", SizeColumn.Width, ini_path));
            TimeColumn.Width = Math.Max(1, IniFileHandler.GetPrivateProfileInt(section, "TimeColumn", TimeColumn.Width, ini_path));
            AlertColumn.Width = Math.Max(1, IniFileHandler.GetPrivateProfileInt(section, "AlertColumn", AlertColumn.Width, ini_path));
            TopServiceColumn.Width = Math.Max(1, IniFileHandler.GetPrivateProfileInt(section, "TopServiceColumn", TopServiceColumn.Width, ini_path));
            // The key is spelled "TailServideColumn" here and in saveIni; changing only one of
            // them loses the saved width.
            TailServiceColumn.Width = Math.Max(1, IniFileHandler.GetPrivateProfileInt(section, "TailServideColumn", TailServiceColumn.Width, ini_path));

            // 解析
            NoAnalyze = IniFileHandler.GetPrivateProfileInt(section, "NoAnalyze", 0, ini_path) != 0;

            // The three split rules default to 1 (on), and any non-zero value counts as on.
            DivideService = IniFileHandler.GetPrivateProfileInt(section, "DivideService", 1, ini_path) != 0;
            DividePcr = IniFileHandler.GetPrivateProfileInt(section, "DividePcr", 1, ini_path) != 0;
            DivideTot = IniFileHandler.GetPrivateProfileInt(section, "DivideTot", 1, ini_path) != 0;
        }

        /// <summary>
        /// 設定をiniファイルに書き出す
        /// </summary>
        internal void saveIni()
        {
            // Any failure is shown by CommonLog.show_error and swallowed, so closing still
            // proceeds.
            try
            {
                string section = Application.ProductName;

                IniFileHandler.CreateIniHeader(ini_path, section);


                int x, y, width, height;
                // Only a normal window saves its live geometry. Minimized or maximized windows
                // write back the values re-read from the ini.
                if (WindowState == FormWindowState.Normal)
                {
                    x = Location.X;
                    y = Location.Y;
                    width = Size.Width;
                    height = Size.Height;
                }
                else
                {
                    // Windowサイズが最小化の場合は、読み込んだ値をそのまま保存する
                    width = CommonMethod.mathRange(IniFileHandler.GetPrivateProfileInt(section, "WindowWidth", 840, ini_path), MinimumSize.Width, MaximumSize.Width);
                    height = CommonMethod.mathRange(IniFileHandler.GetPrivateProfileInt(section, "WindowHeight", 200, ini_path), MinimumSize.Height, MaximumSize.Height);
                    x = CommonMethod.mathRange(IniFileHandler.GetPrivateProfileInt(section, "Location_X", 0, ini_path), 0, Screen.PrimaryScreen.WorkingArea.Width - Width);
                    y = CommonMethod.mathRange(IniFileHandler.GetPrivateProfileInt(section, "Location_Y", 0, ini_path), 0, Screen.PrimaryScreen.WorkingArea.Height - Height);
                }
                IniFileHandler.appendIni(ini_path, section, "Location_X", x);
                IniFileHandler.appendIni(ini_path, section, "Location_Y", y);
                IniFileHandler.appendIni(ini_path, section, "WindowWidth", width);
                // The optional last argument adds a comment line for the group it closes.
                IniFileHandler.appendIni(ini_path, section, "WindowHeight", height, "; 起動時のウィンドウ位置とサイズです。\r\n");

                IniFileHandler.appendIni(ini_path, section, "NameColumn", NameColumn.Width);
                IniFileHandler.appendIni(ini_path, section, "DateColumn", DateColumn.Width);
                IniFileHandler.appendIni(ini_path, section, "SizeColumn", SizeColumn.Width);
                IniFileHandler.appendIni(ini_path, section, "TimeColumn", TimeColumn.Width);
                IniFileHandler.appendIni(ini_path, section, "AlertColumn", AlertColumn.Width);
                IniFileHandler.appendIni(ini_path, section, "TopServiceColumn", TopServiceColumn.Width);
                // Key spelling matches loadIni.
                IniFileHandler.appendIni(ini_path, section, "TailServideColumn", TailServiceColumn.Width, "; 各列の幅です。\r\n");
                // Booleans are stored as 1 or 0, matching the non-zero test in loadIni.
                IniFileHandler.appendIni(ini_path, section, "NoAnalyze", (NoAnalyze ? 1 : 0), "; 1ならファイル追加時に混在率などの解析を行いません。\r\n");
                IniFileHandler.appendIni(ini_path, section, "DivideService", (DivideService ? 1 : 0), "; 1ならサービスの変化時にファイル分割をします。0なら分割をしません\r\n");
                IniFileHandler.appendIni(ini_path, section, "DividePcr", (DividePcr ? 1 : 0), "; 1ならPCRが１分以上飛んだ時にファイル分割をします。0なら分割をしません\r\n");
                IniFileHandler.appendIni(ini_path, section, "DivideTot", (DivideTot ? 1 : 0), "; 1ならTOTが５分以上飛んだ時にファイル分割をします。0なら分割をしません\r\n");
            }
            catch (Exception e)
            {
                CommonLog.show_error("設定の保存に失敗しました。", e);
            }
        }

        /// <summary>
        /// 設定
        /// </summary>
        private void btnSetting_Click(object sender, EventArgs e)
        {
            // The dialog starts from the current values and changes apply only on OK. They stay in
            // memory until saveIni runs at close. NoAnalyze affects files added afterwards, and
            // the split rules apply from the next divideFile.
            settingForm sForm = new settingForm();
            sForm.chkNoAnalyze.Checked = NoAnalyze;
            sForm.chkDivideService.Checked = DivideService;
            sForm.chkDividePcr.Checked = DividePcr;
            sForm.chkDivideTot.Checked = DivideTot;

            if (sForm.ShowDialog() != DialogResult.OK) return;
            NoAnalyze = sForm.chkNoAnalyze.Checked;
            DivideService = sForm.chkDivideService.Checked;
            DividePcr = sForm.chkDividePcr.Checked;
            DivideTot = sForm.chkDivideTot.Checked;
        }
        #endregion
    }
}
