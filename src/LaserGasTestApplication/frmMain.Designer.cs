using System;
using System.Windows.Forms;

namespace LaserGasTestApplication
{
    partial class frmMain
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tblRecords = new System.Windows.Forms.DataGridView();
            this.btnReadRecords = new System.Windows.Forms.Button();
            this.btnExportAll = new System.Windows.Forms.Button();
            this.btnEraseAll = new System.Windows.Forms.Button();
            this.btnFlashMb = new System.Windows.Forms.Button();
            this.btnFlashHht = new System.Windows.Forms.Button();
            this.lblLeakageCoeff = new System.Windows.Forms.Label();
            this.nudLeakageCoeff = new System.Windows.Forms.NumericUpDown();
            this.pbFlash = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.ofdFirmware = new System.Windows.Forms.OpenFileDialog();
            this.tmrFlash = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.tblRecords)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudLeakageCoeff)).BeginInit();
            this.SuspendLayout();
            // 
            // tblRecords
            // 
            this.tblRecords.AllowUserToAddRows = false;
            this.tblRecords.AllowUserToDeleteRows = false;
            this.tblRecords.AllowUserToResizeRows = false;
            this.tblRecords.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.tblRecords.ColumnCount = 8;
            this.tblRecords.ColumnHeadersVisible = false;
            this.tblRecords.DefaultCellStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F);
            this.tblRecords.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F);
            this.tblRecords.Location = new System.Drawing.Point(12, 41);
            this.tblRecords.Name = "tblRecords";
            this.tblRecords.ReadOnly = true;
            this.tblRecords.RowHeadersVisible = false;
            this.tblRecords.Size = new System.Drawing.Size(802, 504);
            this.tblRecords.TabIndex = 5;
            // 
            // btnReadRecords
            // 
            this.btnReadRecords.Location = new System.Drawing.Point(12, 12);
            this.btnReadRecords.Name = "btnReadRecords";
            this.btnReadRecords.Size = new System.Drawing.Size(110, 23);
            this.btnReadRecords.TabIndex = 0;
            this.btnReadRecords.Text = "Read records";
            this.btnReadRecords.UseVisualStyleBackColor = true;
            this.btnReadRecords.Click += new System.EventHandler(this.btnReadRecords_Click);
            // 
            // btnExportAll
            // 
            this.btnExportAll.Location = new System.Drawing.Point(128, 12);
            this.btnExportAll.Name = "btnExportAll";
            this.btnExportAll.Size = new System.Drawing.Size(130, 23);
            this.btnExportAll.TabIndex = 1;
            this.btnExportAll.Text = "Export all records";
            this.btnExportAll.UseVisualStyleBackColor = true;
            this.btnExportAll.Click += new System.EventHandler(this.btnExportAll_Click);
            // 
            // btnEraseAll
            // 
            this.btnEraseAll.Location = new System.Drawing.Point(264, 12);
            this.btnEraseAll.Name = "btnEraseAll";
            this.btnEraseAll.Size = new System.Drawing.Size(130, 23);
            this.btnEraseAll.TabIndex = 2;
            this.btnEraseAll.Text = "Erase all records";
            this.btnEraseAll.UseVisualStyleBackColor = true;
            this.btnEraseAll.Click += new System.EventHandler(this.btnEraseAll_Click);
            // 
            // btnFlashMb
            // 
            this.btnFlashMb.Location = new System.Drawing.Point(618, 12);
            this.btnFlashMb.Name = "btnFlashMb";
            this.btnFlashMb.Size = new System.Drawing.Size(95, 23);
            this.btnFlashMb.TabIndex = 3;
            this.btnFlashMb.Text = "Flash MB";
            this.btnFlashMb.UseVisualStyleBackColor = true;
            this.btnFlashMb.Click += new System.EventHandler(this.btnFlashMb_Click);
            // 
            // btnFlashHht
            // 
            this.btnFlashHht.Location = new System.Drawing.Point(719, 12);
            this.btnFlashHht.Name = "btnFlashHht";
            this.btnFlashHht.Size = new System.Drawing.Size(95, 23);
            this.btnFlashHht.TabIndex = 4;
            this.btnFlashHht.Text = "Flash HHT";
            this.btnFlashHht.UseVisualStyleBackColor = true;
            this.btnFlashHht.Click += new System.EventHandler(this.btnFlashHht_Click);
            // 
            // lblLeakageCoeff
            // 
            this.lblLeakageCoeff.AutoSize = true;
            this.lblLeakageCoeff.Location = new System.Drawing.Point(12, 556);
            this.lblLeakageCoeff.Name = "lblLeakageCoeff";
            this.lblLeakageCoeff.Text = "Leakage coefficient, g/year per ppb:";
            // 
            // nudLeakageCoeff
            // 
            this.nudLeakageCoeff.DecimalPlaces = 6;
            this.nudLeakageCoeff.Increment = new decimal(new int[] { 1, 0, 0, 196608 });
            this.nudLeakageCoeff.Location = new System.Drawing.Point(210, 553);
            this.nudLeakageCoeff.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.nudLeakageCoeff.Minimum = new decimal(new int[] { 1, 0, 0, 393216 });
            this.nudLeakageCoeff.Name = "nudLeakageCoeff";
            this.nudLeakageCoeff.Size = new System.Drawing.Size(100, 20);
            this.nudLeakageCoeff.TabIndex = 6;
            this.nudLeakageCoeff.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudLeakageCoeff.ValueChanged += new System.EventHandler(this.nudLeakageCoeff_ValueChanged);
            // 
            // pbFlash
            // 
            this.pbFlash.Location = new System.Drawing.Point(618, 553);
            this.pbFlash.Name = "pbFlash";
            this.pbFlash.Size = new System.Drawing.Size(196, 20);
            this.pbFlash.TabIndex = 7;
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(400, 17);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Text = "Not connected";
            // 
            // ofdFirmware
            // 
            this.ofdFirmware.Title = "Firmware file";
            // 
            // tmrFlash
            // 
            this.tmrFlash.Tick += new System.EventHandler(this.tmrFlash_Tick);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(826, 585);
            this.Controls.Add(this.tblRecords);
            this.Controls.Add(this.btnReadRecords);
            this.Controls.Add(this.btnExportAll);
            this.Controls.Add(this.btnEraseAll);
            this.Controls.Add(this.btnFlashMb);
            this.Controls.Add(this.btnFlashHht);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblLeakageCoeff);
            this.Controls.Add(this.nudLeakageCoeff);
            this.Controls.Add(this.pbFlash);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.Text = "Laser Gas Test";
            ((System.ComponentModel.ISupportInitialize)(this.tblRecords)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudLeakageCoeff)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.DataGridView tblRecords;
        private System.Windows.Forms.Button btnReadRecords;
        private System.Windows.Forms.Button btnExportAll;
        private System.Windows.Forms.Button btnEraseAll;
        private System.Windows.Forms.Button btnFlashMb;
        private System.Windows.Forms.Button btnFlashHht;
        private System.Windows.Forms.Label lblLeakageCoeff;
        private System.Windows.Forms.NumericUpDown nudLeakageCoeff;
        private System.Windows.Forms.ProgressBar pbFlash;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.OpenFileDialog ofdFirmware;
        private System.Windows.Forms.Timer tmrFlash;
    }
}
