namespace LanlaLia
{
    partial class frmServices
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
            this.lblIntro = new System.Windows.Forms.Label();
            this.chkMonitoring = new System.Windows.Forms.CheckBox();
            this.chkPatchManagement = new System.Windows.Forms.CheckBox();
            this.chkManagedAV = new System.Windows.Forms.CheckBox();
            this.lblEmsisoftKey = new System.Windows.Forms.Label();
            this.txtEmsisoftKey = new System.Windows.Forms.TextBox();
            this.btnBack = new System.Windows.Forms.Button();
            this.btnInstall = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblIntro
            // 
            this.lblIntro.Location = new System.Drawing.Point(12, 9);
            this.lblIntro.Name = "lblIntro";
            this.lblIntro.Size = new System.Drawing.Size(360, 26);
            this.lblIntro.TabIndex = 0;
            this.lblIntro.Text = "Which services does this computer get?";
            // 
            // chkMonitoring
            // 
            this.chkMonitoring.AutoSize = true;
            this.chkMonitoring.Location = new System.Drawing.Point(15, 44);
            this.chkMonitoring.Name = "chkMonitoring";
            this.chkMonitoring.Size = new System.Drawing.Size(247, 17);
            this.chkMonitoring.TabIndex = 1;
            this.chkMonitoring.Text = "Monitoring (health checks to the dashboard)";
            this.chkMonitoring.UseVisualStyleBackColor = true;
            this.chkMonitoring.CheckedChanged += new System.EventHandler(this.chkMonitoring_CheckedChanged);
            // 
            // chkPatchManagement
            // 
            this.chkPatchManagement.AutoSize = true;
            this.chkPatchManagement.Location = new System.Drawing.Point(33, 67);
            this.chkPatchManagement.Name = "chkPatchManagement";
            this.chkPatchManagement.Size = new System.Drawing.Size(232, 17);
            this.chkPatchManagement.TabIndex = 2;
            this.chkPatchManagement.Text = "Patch management (requires monitoring)";
            this.chkPatchManagement.UseVisualStyleBackColor = true;
            // 
            // chkManagedAV
            // 
            this.chkManagedAV.AutoSize = true;
            this.chkManagedAV.Location = new System.Drawing.Point(15, 100);
            this.chkManagedAV.Name = "chkManagedAV";
            this.chkManagedAV.Size = new System.Drawing.Size(118, 17);
            this.chkManagedAV.TabIndex = 3;
            this.chkManagedAV.Text = "Managed antivirus";
            this.chkManagedAV.UseVisualStyleBackColor = true;
            this.chkManagedAV.CheckedChanged += new System.EventHandler(this.chkManagedAV_CheckedChanged);
            // 
            // lblEmsisoftKey
            // 
            this.lblEmsisoftKey.AutoSize = true;
            this.lblEmsisoftKey.Location = new System.Drawing.Point(30, 126);
            this.lblEmsisoftKey.Name = "lblEmsisoftKey";
            this.lblEmsisoftKey.Size = new System.Drawing.Size(67, 13);
            this.lblEmsisoftKey.TabIndex = 4;
            this.lblEmsisoftKey.Text = "Licence key:";
            // 
            // txtEmsisoftKey
            // 
            this.txtEmsisoftKey.Location = new System.Drawing.Point(118, 123);
            this.txtEmsisoftKey.Name = "txtEmsisoftKey";
            this.txtEmsisoftKey.Size = new System.Drawing.Size(254, 20);
            this.txtEmsisoftKey.TabIndex = 5;
            // 
            // btnBack
            // 
            this.btnBack.Location = new System.Drawing.Point(135, 226);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(75, 23);
            this.btnBack.TabIndex = 6;
            this.btnBack.Text = "< Back";
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // btnInstall
            // 
            this.btnInstall.Location = new System.Drawing.Point(216, 226);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(75, 23);
            this.btnInstall.TabIndex = 7;
            this.btnInstall.Text = "Install";
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(297, 226);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // frmServices
            // 
            this.AcceptButton = this.btnInstall;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 261);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnInstall);
            this.Controls.Add(this.btnBack);
            this.Controls.Add(this.txtEmsisoftKey);
            this.Controls.Add(this.lblEmsisoftKey);
            this.Controls.Add(this.chkManagedAV);
            this.Controls.Add(this.chkPatchManagement);
            this.Controls.Add(this.chkMonitoring);
            this.Controls.Add(this.lblIntro);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmServices";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Jalmetec Setup";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmServices_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblIntro;
        private System.Windows.Forms.CheckBox chkMonitoring;
        private System.Windows.Forms.CheckBox chkPatchManagement;
        private System.Windows.Forms.CheckBox chkManagedAV;
        private System.Windows.Forms.Label lblEmsisoftKey;
        private System.Windows.Forms.TextBox txtEmsisoftKey;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.Button btnInstall;
        private System.Windows.Forms.Button btnCancel;
    }
}
