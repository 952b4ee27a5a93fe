namespace MellaNex
{
    partial class Form1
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.sfdLogFile = new System.Windows.Forms.OpenFileDialog();
            this.BackgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.tmTest = new System.Windows.Forms.Timer(this.components);
            this.txtStatus = new System.Windows.Forms.TextBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.panTransfer = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.panel3 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.LS7 = new System.Windows.Forms.RadioButton();
            this.LS8 = new System.Windows.Forms.RadioButton();
            this.button1 = new System.Windows.Forms.Button();
            this.pgssProg = new System.Windows.Forms.ProgressBar();
            this.cmdProg = new System.Windows.Forms.Button();
            this.grpLogToFile = new System.Windows.Forms.GroupBox();
            this.cmdOpenLogFile = new System.Windows.Forms.Button();
            this.txtLogFile = new System.Windows.Forms.TextBox();
            this.panTransfer.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.grpLogToFile.SuspendLayout();
            this.SuspendLayout();
            // 
            // sfdLogFile
            // 
            this.sfdLogFile.DefaultExt = "Ufp";
            this.sfdLogFile.Filter = "Ufp Files|*.ufp";
            this.sfdLogFile.SupportMultiDottedExtensions = true;
            // 
            // BackgroundWorker1
            // 
            this.BackgroundWorker1.WorkerReportsProgress = true;
            this.BackgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BackgroundWorker1_DoWork_1);
            this.BackgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.BackgroundWorker1_ProgressChanged);
            this.BackgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BackgroundWorker1_RunWorkerCompleted);
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // tmTest
            // 
            this.tmTest.Interval = 1000;
            this.tmTest.Tick += new System.EventHandler(this.tmTest_Tick);
            // 
            // txtStatus
            // 
            this.txtStatus.BackColor = System.Drawing.SystemColors.Control;
            this.txtStatus.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtStatus.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(222)));
            this.txtStatus.Location = new System.Drawing.Point(12, 228);
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.Size = new System.Drawing.Size(629, 19);
            this.txtStatus.TabIndex = 33;
            this.txtStatus.Text = "Status";
            this.txtStatus.TextChanged += new System.EventHandler(this.txtStatus_TextChanged);
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(222)));
            this.lblStatus.Location = new System.Drawing.Point(14, 280);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(0, 18);
            this.lblStatus.TabIndex = 34;
            // 
            // panTransfer
            // 
            this.panTransfer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panTransfer.Controls.Add(this.panel1);
            this.panTransfer.Controls.Add(this.groupBox1);
            this.panTransfer.Controls.Add(this.button1);
            this.panTransfer.Controls.Add(this.lblStatus);
            this.panTransfer.Controls.Add(this.txtStatus);
            this.panTransfer.Controls.Add(this.pgssProg);
            this.panTransfer.Controls.Add(this.cmdProg);
            this.panTransfer.Controls.Add(this.grpLogToFile);
            this.panTransfer.Location = new System.Drawing.Point(2, 1);
            this.panTransfer.Name = "panTransfer";
            this.panTransfer.Size = new System.Drawing.Size(759, 292);
            this.panTransfer.TabIndex = 25;
            // 
            // panel1
            // 
            this.panel1.BackgroundImage = Cloner4Programmer.Properties.Resources.zalbera_logo_NoBG1;
            this.panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.panel1.Location = new System.Drawing.Point(511, 47);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(241, 81);
            this.panel1.TabIndex = 37;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.panel3);
            this.groupBox1.Controls.Add(this.panel2);
            this.groupBox1.Controls.Add(this.LS7);
            this.groupBox1.Controls.Add(this.LS8);
            this.groupBox1.Location = new System.Drawing.Point(3, 6);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(506, 163);
            this.groupBox1.TabIndex = 36;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Select LS Platform";
            // 
            // panel3
            // 
            this.panel3.BackColor = System.Drawing.Color.Transparent;
            this.panel3.BackgroundImage = Cloner4Programmer.Properties.Resources.Is8_zalbera_NoBG;
            this.panel3.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.panel3.Location = new System.Drawing.Point(75, 21);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(114, 100);
            this.panel3.TabIndex = 1;
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.Transparent;
            this.panel2.BackgroundImage = Cloner4Programmer.Properties.Resources.LS7_TX4_NoBG;
            this.panel2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.panel2.Location = new System.Drawing.Point(243, 19);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(197, 104);
            this.panel2.TabIndex = 1;
            // 
            // LS7
            // 
            this.LS7.AutoSize = true;
            this.LS7.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LS7.Location = new System.Drawing.Point(268, 127);
            this.LS7.Name = "LS7";
            this.LS7.Size = new System.Drawing.Size(137, 22);
            this.LS7.TabIndex = 0;
            this.LS7.Text = "LS7 - TX4 TECH";
            this.LS7.UseVisualStyleBackColor = true;
            // 
            // LS8
            // 
            this.LS8.AutoSize = true;
            this.LS8.Checked = true;
            this.LS8.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LS8.Location = new System.Drawing.Point(73, 127);
            this.LS8.Name = "LS8";
            this.LS8.Size = new System.Drawing.Size(52, 22);
            this.LS8.TabIndex = 0;
            this.LS8.TabStop = true;
            this.LS8.Text = "LS8";
            this.LS8.UseVisualStyleBackColor = true;
            // 
            // button1
            // 
            this.button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(222)));
            this.button1.Location = new System.Drawing.Point(648, 246);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(105, 37);
            this.button1.TabIndex = 35;
            this.button1.Text = "Exit";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // pgssProg
            // 
            this.pgssProg.Location = new System.Drawing.Point(12, 254);
            this.pgssProg.Name = "pgssProg";
            this.pgssProg.Size = new System.Drawing.Size(512, 24);
            this.pgssProg.TabIndex = 32;
            // 
            // cmdProg
            // 
            this.cmdProg.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(222)));
            this.cmdProg.Location = new System.Drawing.Point(540, 247);
            this.cmdProg.Name = "cmdProg";
            this.cmdProg.Size = new System.Drawing.Size(101, 36);
            this.cmdProg.TabIndex = 9;
            this.cmdProg.Text = "Program";
            this.cmdProg.UseVisualStyleBackColor = true;
            this.cmdProg.Click += new System.EventHandler(this.cmdProg_Click);
            // 
            // grpLogToFile
            // 
            this.grpLogToFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpLogToFile.Controls.Add(this.cmdOpenLogFile);
            this.grpLogToFile.Controls.Add(this.txtLogFile);
            this.grpLogToFile.Location = new System.Drawing.Point(3, 175);
            this.grpLogToFile.Name = "grpLogToFile";
            this.grpLogToFile.Size = new System.Drawing.Size(753, 47);
            this.grpLogToFile.TabIndex = 8;
            this.grpLogToFile.TabStop = false;
            this.grpLogToFile.Text = "Select UFP File";
            // 
            // cmdOpenLogFile
            // 
            this.cmdOpenLogFile.Dock = System.Windows.Forms.DockStyle.Right;
            this.cmdOpenLogFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(222)));
            this.cmdOpenLogFile.Location = new System.Drawing.Point(646, 16);
            this.cmdOpenLogFile.Name = "cmdOpenLogFile";
            this.cmdOpenLogFile.Size = new System.Drawing.Size(104, 28);
            this.cmdOpenLogFile.TabIndex = 1;
            this.cmdOpenLogFile.Text = "Browse";
            this.cmdOpenLogFile.UseVisualStyleBackColor = true;
            this.cmdOpenLogFile.Click += new System.EventHandler(this.cmdOpenLogFile_Click);
            // 
            // txtLogFile
            // 
            this.txtLogFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLogFile.Location = new System.Drawing.Point(6, 19);
            this.txtLogFile.Name = "txtLogFile";
            this.txtLogFile.ReadOnly = true;
            this.txtLogFile.Size = new System.Drawing.Size(634, 20);
            this.txtLogFile.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(765, 295);
            this.Controls.Add(this.panTransfer);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(781, 333);
            this.MinimumSize = new System.Drawing.Size(781, 333);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LS7-TX4 // LS8 --- Cloner Flash Memory Programmer 1.0";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.panTransfer.ResumeLayout(false);
            this.panTransfer.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.grpLogToFile.ResumeLayout(false);
            this.grpLogToFile.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.OpenFileDialog sfdLogFile;
        private System.ComponentModel.BackgroundWorker BackgroundWorker1;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.Timer tmTest;
        private System.Windows.Forms.TextBox txtStatus;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Panel panTransfer;
        private System.Windows.Forms.ProgressBar pgssProg;
        private System.Windows.Forms.GroupBox grpLogToFile;
        private System.Windows.Forms.TextBox txtLogFile;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.RadioButton LS7;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Button cmdProg;
        private System.Windows.Forms.Button cmdOpenLogFile;
        private System.Windows.Forms.RadioButton LS8;
        private System.Windows.Forms.Panel panel1;
    }
}
