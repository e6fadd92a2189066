namespace LanlaLia
{
    partial class frmRebootRequired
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
            this.lblMessage = new System.Windows.Forms.Label();
            this.btnRestartNow = new System.Windows.Forms.Button();
            this.btnLater = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new System.Drawing.Point(12, 9);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(336, 56);
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "{0} is installed. The .NET Framework 4.6.2 was installed with it, and Windows must restart before {0} can start.";
            // 
            // btnRestartNow
            // 
            this.btnRestartNow.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnRestartNow.Location = new System.Drawing.Point(162, 76);
            this.btnRestartNow.Name = "btnRestartNow";
            this.btnRestartNow.Size = new System.Drawing.Size(105, 23);
            this.btnRestartNow.TabIndex = 1;
            this.btnRestartNow.Text = "Restart now";
            this.btnRestartNow.UseVisualStyleBackColor = true;
            this.btnRestartNow.Click += new System.EventHandler(this.btnRestartNow_Click);
            // 
            // btnLater
            // 
            this.btnLater.Location = new System.Drawing.Point(273, 76);
            this.btnLater.Name = "btnLater";
            this.btnLater.Size = new System.Drawing.Size(75, 23);
            this.btnLater.TabIndex = 2;
            this.btnLater.Text = "Later";
            this.btnLater.UseVisualStyleBackColor = true;
            this.btnLater.Click += new System.EventHandler(this.btnLater_Click);
            // 
            // frmRebootRequired
            // 
            this.AcceptButton = this.btnRestartNow;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnLater;
            this.ClientSize = new System.Drawing.Size(360, 111);
            this.Controls.Add(this.btnLater);
            this.Controls.Add(this.btnRestartNow);
            this.Controls.Add(this.lblMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmRebootRequired";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Jalmetec Setup";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmRebootRequired_FormClosed);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.Button btnRestartNow;
        private System.Windows.Forms.Button btnLater;
    }
}
