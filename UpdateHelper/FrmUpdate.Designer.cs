namespace ZensaVia
{
    partial class FrmUpdate
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblAutoRestartHint = new System.Windows.Forms.Label();
            this.btnUpdateNow = new System.Windows.Forms.Button();
            this.btnSkipUpdate = new System.Windows.Forms.Button();
            this.txtChangelog = new System.Windows.Forms.TextBox();
            this.lblUpdateTitle = new System.Windows.Forms.Label();
            this.progressDownload = new System.Windows.Forms.ProgressBar();
            this.lblDownloadProgressPercent = new System.Windows.Forms.Label();
            this.lblDownloadStatus = new System.Windows.Forms.Label();
            this.lblVersionRange = new System.Windows.Forms.Label();
            this.lblChangelogTitle = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblAutoRestartHint
            // 
            this.lblAutoRestartHint.AutoSize = true;
            this.lblAutoRestartHint.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblAutoRestartHint.Location = new System.Drawing.Point(12, 394);
            this.lblAutoRestartHint.Name = "lblAutoRestartHint";
            this.lblAutoRestartHint.Size = new System.Drawing.Size(144, 19);
            this.lblAutoRestartHint.TabIndex = 0;
            this.lblAutoRestartHint.Text = "升级后自动重启应用";
            // 
            // btnUpdateNow
            // 
            this.btnUpdateNow.Location = new System.Drawing.Point(249, 387);
            this.btnUpdateNow.Name = "btnUpdateNow";
            this.btnUpdateNow.Size = new System.Drawing.Size(104, 32);
            this.btnUpdateNow.TabIndex = 1;
            this.btnUpdateNow.Text = "立即升级";
            this.btnUpdateNow.UseVisualStyleBackColor = true;
            this.btnUpdateNow.Click += new System.EventHandler(this.btnUpdateNow_Click);
            // 
            // btnSkipUpdate
            // 
            this.btnSkipUpdate.Location = new System.Drawing.Point(418, 387);
            this.btnSkipUpdate.Name = "btnSkipUpdate";
            this.btnSkipUpdate.Size = new System.Drawing.Size(104, 32);
            this.btnSkipUpdate.TabIndex = 1;
            this.btnSkipUpdate.Text = "暂不升级";
            this.btnSkipUpdate.UseVisualStyleBackColor = true;
            this.btnSkipUpdate.Click += new System.EventHandler(this.btnSkipUpdate_Click);
            // 
            // txtChangelog
            // 
            this.txtChangelog.Location = new System.Drawing.Point(15, 125);
            this.txtChangelog.Multiline = true;
            this.txtChangelog.Name = "txtChangelog";
            this.txtChangelog.ReadOnly = true;
            this.txtChangelog.Size = new System.Drawing.Size(531, 236);
            this.txtChangelog.TabIndex = 2;
            // 
            // lblUpdateTitle
            // 
            this.lblUpdateTitle.AutoSize = true;
            this.lblUpdateTitle.Font = new System.Drawing.Font("微软雅黑", 13.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblUpdateTitle.Location = new System.Drawing.Point(12, 9);
            this.lblUpdateTitle.Name = "lblUpdateTitle";
            this.lblUpdateTitle.Size = new System.Drawing.Size(110, 31);
            this.lblUpdateTitle.TabIndex = 3;
            this.lblUpdateTitle.Text = "软件更新";
            // 
            // progressDownload
            // 
            this.progressDownload.Location = new System.Drawing.Point(15, 68);
            this.progressDownload.Name = "progressDownload";
            this.progressDownload.Size = new System.Drawing.Size(531, 12);
            this.progressDownload.TabIndex = 4;
            // 
            // lblDownloadProgressPercent
            // 
            this.lblDownloadProgressPercent.AutoSize = true;
            this.lblDownloadProgressPercent.Location = new System.Drawing.Point(246, 83);
            this.lblDownloadProgressPercent.Name = "lblDownloadProgressPercent";
            this.lblDownloadProgressPercent.Size = new System.Drawing.Size(23, 15);
            this.lblDownloadProgressPercent.TabIndex = 5;
            this.lblDownloadProgressPercent.Text = "0%";
            // 
            // lblDownloadStatus
            // 
            this.lblDownloadStatus.AutoSize = true;
            this.lblDownloadStatus.Location = new System.Drawing.Point(225, 50);
            this.lblDownloadStatus.Name = "lblDownloadStatus";
            this.lblDownloadStatus.Size = new System.Drawing.Size(67, 15);
            this.lblDownloadStatus.TabIndex = 6;
            this.lblDownloadStatus.Text = "准备更新";
            // 
            // lblVersionRange
            // 
            this.lblVersionRange.AutoSize = true;
            this.lblVersionRange.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblVersionRange.Location = new System.Drawing.Point(414, 20);
            this.lblVersionRange.Name = "lblVersionRange";
            this.lblVersionRange.Size = new System.Drawing.Size(131, 20);
            this.lblVersionRange.TabIndex = 7;
            this.lblVersionRange.Text = "V1.2.3.0-V1.2.5.0";
            // 
            // lblChangelogTitle
            // 
            this.lblChangelogTitle.AutoSize = true;
            this.lblChangelogTitle.Font = new System.Drawing.Font("微软雅黑", 10.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblChangelogTitle.Location = new System.Drawing.Point(13, 96);
            this.lblChangelogTitle.Name = "lblChangelogTitle";
            this.lblChangelogTitle.Size = new System.Drawing.Size(107, 26);
            this.lblChangelogTitle.TabIndex = 8;
            this.lblChangelogTitle.Text = "更新内容：";
            // 
            // FrmUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(558, 429);
            this.Controls.Add(this.lblChangelogTitle);
            this.Controls.Add(this.lblVersionRange);
            this.Controls.Add(this.lblDownloadStatus);
            this.Controls.Add(this.lblDownloadProgressPercent);
            this.Controls.Add(this.progressDownload);
            this.Controls.Add(this.lblUpdateTitle);
            this.Controls.Add(this.txtChangelog);
            this.Controls.Add(this.btnSkipUpdate);
            this.Controls.Add(this.btnUpdateNow);
            this.Controls.Add(this.lblAutoRestartHint);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmUpdate";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "软件自动更新";
            this.Load += new System.EventHandler(this.FrmUpdate_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label lblAutoRestartHint;
        private System.Windows.Forms.Button btnUpdateNow;
        private System.Windows.Forms.Button btnSkipUpdate;
        private System.Windows.Forms.TextBox txtChangelog;
        private System.Windows.Forms.Label lblUpdateTitle;
        private System.Windows.Forms.ProgressBar progressDownload;
        private System.Windows.Forms.Label lblDownloadProgressPercent;
        private System.Windows.Forms.Label lblDownloadStatus;
        private System.Windows.Forms.Label lblVersionRange;
        private System.Windows.Forms.Label lblChangelogTitle;
    }
}
