namespace LanlaLia
{
    partial class frmCustomerInstaller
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
            this.lblShopName = new System.Windows.Forms.Label();
            this.lblShopAddress = new System.Windows.Forms.Label();
            this.lblShopPhone = new System.Windows.Forms.Label();
            this.lblShopEmail = new System.Windows.Forms.Label();
            this.lblOperatingHours = new System.Windows.Forms.Label();
            this.btnInstall = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblIntro
            // 
            this.lblIntro.Location = new System.Drawing.Point(12, 9);
            this.lblIntro.Name = "lblIntro";
            this.lblIntro.Size = new System.Drawing.Size(360, 20);
            this.lblIntro.TabIndex = 0;
            this.lblIntro.Text = "Jalmetec will be installed on this computer for:";
            // 
            // lblShopName
            // 
            this.lblShopName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.lblShopName.Location = new System.Drawing.Point(12, 35);
            this.lblShopName.Name = "lblShopName";
            this.lblShopName.Size = new System.Drawing.Size(360, 24);
            this.lblShopName.TabIndex = 1;
            // 
            // lblShopAddress
            // 
            this.lblShopAddress.Location = new System.Drawing.Point(12, 63);
            this.lblShopAddress.Name = "lblShopAddress";
            this.lblShopAddress.Size = new System.Drawing.Size(360, 30);
            this.lblShopAddress.TabIndex = 2;
            // 
            // lblShopPhone
            // 
            this.lblShopPhone.Location = new System.Drawing.Point(12, 97);
            this.lblShopPhone.Name = "lblShopPhone";
            this.lblShopPhone.Size = new System.Drawing.Size(360, 16);
            this.lblShopPhone.TabIndex = 3;
            // 
            // lblShopEmail
            // 
            this.lblShopEmail.Location = new System.Drawing.Point(12, 115);
            this.lblShopEmail.Name = "lblShopEmail";
            this.lblShopEmail.Size = new System.Drawing.Size(360, 16);
            this.lblShopEmail.TabIndex = 4;
            // 
            // lblOperatingHours
            // 
            this.lblOperatingHours.Location = new System.Drawing.Point(12, 133);
            this.lblOperatingHours.Name = "lblOperatingHours";
            this.lblOperatingHours.Size = new System.Drawing.Size(360, 16);
            this.lblOperatingHours.TabIndex = 5;
            // 
            // btnInstall
            // 
            this.btnInstall.Location = new System.Drawing.Point(216, 176);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(75, 23);
            this.btnInstall.TabIndex = 6;
            this.btnInstall.Text = "Install";
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(297, 176);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // frmCustomerInstaller
            // 
            this.AcceptButton = this.btnInstall;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 211);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnInstall);
            this.Controls.Add(this.lblOperatingHours);
            this.Controls.Add(this.lblShopEmail);
            this.Controls.Add(this.lblShopPhone);
            this.Controls.Add(this.lblShopAddress);
            this.Controls.Add(this.lblShopName);
            this.Controls.Add(this.lblIntro);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmCustomerInstaller";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Jalmetec Setup";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label lblIntro;
        private System.Windows.Forms.Label lblShopName;
        private System.Windows.Forms.Label lblShopAddress;
        private System.Windows.Forms.Label lblShopPhone;
        private System.Windows.Forms.Label lblShopEmail;
        private System.Windows.Forms.Label lblOperatingHours;
        private System.Windows.Forms.Button btnInstall;
        private System.Windows.Forms.Button btnCancel;
    }
}
