namespace NorroRel.TRAMP.negotiation_and_data_transfer_module
{
    partial class Form1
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
            this.labelLocalAddress = new System.Windows.Forms.Label();
            this.comboBoxLocalAddress = new System.Windows.Forms.ComboBox();
            this.labelRemoteAddress = new System.Windows.Forms.Label();
            this.textBoxRemoteAddress = new System.Windows.Forms.TextBox();
            this.labelPort = new System.Windows.Forms.Label();
            this.numericUpDownPort = new System.Windows.Forms.NumericUpDown();
            this.radioButtonListen = new System.Windows.Forms.RadioButton();
            this.radioButtonConnect = new System.Windows.Forms.RadioButton();
            this.checkBoxWriteToLog = new System.Windows.Forms.CheckBox();
            this.checkBoxWriteToDebug = new System.Windows.Forms.CheckBox();
            this.buttonStart = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.richTextBoxLog = new System.Windows.Forms.RichTextBox();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPort)).BeginInit();
            this.SuspendLayout();
            // 
            // labelLocalAddress
            // 
            this.labelLocalAddress.AutoSize = true;
            this.labelLocalAddress.Location = new System.Drawing.Point(12, 15);
            this.labelLocalAddress.Name = "labelLocalAddress";
            this.labelLocalAddress.Size = new System.Drawing.Size(76, 13);
            this.labelLocalAddress.TabIndex = 0;
            this.labelLocalAddress.Text = "Local address:";
            // 
            // comboBoxLocalAddress
            // 
            this.comboBoxLocalAddress.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxLocalAddress.FormattingEnabled = true;
            this.comboBoxLocalAddress.Location = new System.Drawing.Point(110, 12);
            this.comboBoxLocalAddress.Name = "comboBoxLocalAddress";
            this.comboBoxLocalAddress.Size = new System.Drawing.Size(150, 21);
            this.comboBoxLocalAddress.TabIndex = 1;
            // 
            // labelRemoteAddress
            // 
            this.labelRemoteAddress.AutoSize = true;
            this.labelRemoteAddress.Location = new System.Drawing.Point(12, 42);
            this.labelRemoteAddress.Name = "labelRemoteAddress";
            this.labelRemoteAddress.Size = new System.Drawing.Size(87, 13);
            this.labelRemoteAddress.TabIndex = 2;
            this.labelRemoteAddress.Text = "Remote address:";
            // 
            // textBoxRemoteAddress
            // 
            this.textBoxRemoteAddress.Location = new System.Drawing.Point(110, 39);
            this.textBoxRemoteAddress.Name = "textBoxRemoteAddress";
            this.textBoxRemoteAddress.Size = new System.Drawing.Size(150, 20);
            this.textBoxRemoteAddress.TabIndex = 3;
            // 
            // labelPort
            // 
            this.labelPort.AutoSize = true;
            this.labelPort.Location = new System.Drawing.Point(12, 68);
            this.labelPort.Name = "labelPort";
            this.labelPort.Size = new System.Drawing.Size(29, 13);
            this.labelPort.TabIndex = 4;
            this.labelPort.Text = "Port:";
            // 
            // numericUpDownPort
            // 
            this.numericUpDownPort.Location = new System.Drawing.Point(110, 66);
            this.numericUpDownPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numericUpDownPort.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDownPort.Name = "numericUpDownPort";
            this.numericUpDownPort.Size = new System.Drawing.Size(80, 20);
            this.numericUpDownPort.TabIndex = 5;
            this.numericUpDownPort.Value = new decimal(new int[] {
            5060,
            0,
            0,
            0});
            // 
            // radioButtonListen
            // 
            this.radioButtonListen.AutoSize = true;
            this.radioButtonListen.Checked = true;
            this.radioButtonListen.Location = new System.Drawing.Point(290, 13);
            this.radioButtonListen.Name = "radioButtonListen";
            this.radioButtonListen.Size = new System.Drawing.Size(53, 17);
            this.radioButtonListen.TabIndex = 6;
            this.radioButtonListen.TabStop = true;
            this.radioButtonListen.Text = "Listen";
            this.radioButtonListen.UseVisualStyleBackColor = true;
            // 
            // radioButtonConnect
            // 
            this.radioButtonConnect.AutoSize = true;
            this.radioButtonConnect.Location = new System.Drawing.Point(290, 40);
            this.radioButtonConnect.Name = "radioButtonConnect";
            this.radioButtonConnect.Size = new System.Drawing.Size(65, 17);
            this.radioButtonConnect.TabIndex = 7;
            this.radioButtonConnect.Text = "Connect";
            this.radioButtonConnect.UseVisualStyleBackColor = true;
            // 
            // checkBoxWriteToLog
            // 
            this.checkBoxWriteToLog.AutoSize = true;
            this.checkBoxWriteToLog.Checked = true;
            this.checkBoxWriteToLog.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxWriteToLog.Location = new System.Drawing.Point(390, 13);
            this.checkBoxWriteToLog.Name = "checkBoxWriteToLog";
            this.checkBoxWriteToLog.Size = new System.Drawing.Size(85, 17);
            this.checkBoxWriteToLog.TabIndex = 8;
            this.checkBoxWriteToLog.Text = "Write to log";
            this.checkBoxWriteToLog.UseVisualStyleBackColor = true;
            // 
            // checkBoxWriteToDebug
            // 
            this.checkBoxWriteToDebug.AutoSize = true;
            this.checkBoxWriteToDebug.Location = new System.Drawing.Point(390, 40);
            this.checkBoxWriteToDebug.Name = "checkBoxWriteToDebug";
            this.checkBoxWriteToDebug.Size = new System.Drawing.Size(98, 17);
            this.checkBoxWriteToDebug.TabIndex = 9;
            this.checkBoxWriteToDebug.Text = "Write to debug";
            this.checkBoxWriteToDebug.UseVisualStyleBackColor = true;
            // 
            // buttonStart
            // 
            this.buttonStart.Location = new System.Drawing.Point(497, 63);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(75, 23);
            this.buttonStart.TabIndex = 10;
            this.buttonStart.Text = "Start";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 95);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(560, 20);
            this.progressBar1.TabIndex = 11;
            this.progressBar1.Visible = false;
            // 
            // richTextBoxLog
            // 
            this.richTextBoxLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.richTextBoxLog.Location = new System.Drawing.Point(12, 124);
            this.richTextBoxLog.Name = "richTextBoxLog";
            this.richTextBoxLog.ReadOnly = true;
            this.richTextBoxLog.Size = new System.Drawing.Size(560, 325);
            this.richTextBoxLog.TabIndex = 12;
            this.richTextBoxLog.Text = "";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 461);
            this.Controls.Add(this.richTextBoxLog);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.checkBoxWriteToDebug);
            this.Controls.Add(this.checkBoxWriteToLog);
            this.Controls.Add(this.radioButtonConnect);
            this.Controls.Add(this.radioButtonListen);
            this.Controls.Add(this.numericUpDownPort);
            this.Controls.Add(this.labelPort);
            this.Controls.Add(this.textBoxRemoteAddress);
            this.Controls.Add(this.labelRemoteAddress);
            this.Controls.Add(this.comboBoxLocalAddress);
            this.Controls.Add(this.labelLocalAddress);
            this.Name = "Form1";
            this.Text = "Negotiation and Data Transfer";
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPort)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelLocalAddress;
        private System.Windows.Forms.ComboBox comboBoxLocalAddress;
        private System.Windows.Forms.Label labelRemoteAddress;
        private System.Windows.Forms.TextBox textBoxRemoteAddress;
        private System.Windows.Forms.Label labelPort;
        private System.Windows.Forms.NumericUpDown numericUpDownPort;
        private System.Windows.Forms.RadioButton radioButtonListen;
        private System.Windows.Forms.RadioButton radioButtonConnect;
        private System.Windows.Forms.CheckBox checkBoxWriteToLog;
        private System.Windows.Forms.CheckBox checkBoxWriteToDebug;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.RichTextBox richTextBoxLog;
    }
}
