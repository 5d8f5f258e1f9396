/*
 * Lays out a fixed settings dialog of four option check boxes with OK and Cancel buttons. The
 * check boxes are internal, so other classes of the assembly can set and read them.
 */
using System;
using System.Windows.Forms;

namespace TsDivide
{
    /// <summary>
    /// 設定画面
    /// </summary>
    public class settingForm : Form
    {
        internal System.Windows.Forms.CheckBox chkNoAnalyze;
        internal System.Windows.Forms.CheckBox chkDivideService;
        internal System.Windows.Forms.CheckBox chkDividePcr;
        internal System.Windows.Forms.CheckBox chkDivideTot;
        /// <summary>
        /// OK and Cancel carry their DialogResult and are the form's accept and cancel buttons, so
        /// Enter or Escape closes the dialog with that result.
        /// </summary>
        System.Windows.Forms.Button btnOK;
        System.Windows.Forms.Button btnCancel;

        public settingForm()
        {
            InitializeComponent();
        }

        #region フォーム コード

        private void InitializeComponent()
        {
			this.chkNoAnalyze = new System.Windows.Forms.CheckBox();
			this.chkDivideService = new System.Windows.Forms.CheckBox();
			this.chkDividePcr = new System.Windows.Forms.CheckBox();
			this.chkDivideTot = new System.Windows.Forms.CheckBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// chkNoAnalyze
			// 
			this.chkNoAnalyze.AutoSize = true;
			this.chkNoAnalyze.Location = new System.Drawing.Point(12, 12);
			this.chkNoAnalyze.Name = "chkNoAnalyze";
			this.chkNoAnalyze.TabIndex = 0;
			this.chkNoAnalyze.Text = "ファイル追加時に混在率などの解析を行わない";
			this.chkNoAnalyze.UseVisualStyleBackColor = true;
			// 
			// chkDivideService
			// 
			this.chkDivideService.AutoSize = true;
			this.chkDivideService.Location = new System.Drawing.Point(12, 36);
			this.chkDivideService.Name = "chkDivideService";
			this.chkDivideService.TabIndex = 1;
			this.chkDivideService.Text = "サービスの変化時にファイル分割をする";
			this.chkDivideService.UseVisualStyleBackColor = true;
			// 
			// chkDividePcr
			// 
			this.chkDividePcr.AutoSize = true;
			this.chkDividePcr.Location = new System.Drawing.Point(12, 60);
			this.chkDividePcr.Name = "chkDividePcr";
			this.chkDividePcr.TabIndex = 2;
			this.chkDividePcr.Text = "PCRが１分以上飛んだ時にファイル分割をする";
			this.chkDividePcr.UseVisualStyleBackColor = true;
			// 
			// chkDivideTot
			// 
			this.chkDivideTot.AutoSize = true;
			this.chkDivideTot.Location = new System.Drawing.Point(12, 84);
			this.chkDivideTot.Name = "chkDivideTot";
			this.chkDivideTot.TabIndex = 3;
			this.chkDivideTot.Text = "TOTが５分以上飛んだ時にファイル分割をする";
			this.chkDivideTot.UseVisualStyleBackColor = true;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(186, 116);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(74, 22);
			this.btnOK.TabIndex = 4;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(266, 116);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(74, 22);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "キャンセル";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// settingForm
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(352, 150);
			this.Controls.Add(this.chkNoAnalyze);
			this.Controls.Add(this.chkDivideService);
			this.Controls.Add(this.chkDividePcr);
			this.Controls.Add(this.chkDivideTot);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "settingForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "設定";
			this.ResumeLayout(false);
			this.PerformLayout();

        }
        #endregion
    }
}
