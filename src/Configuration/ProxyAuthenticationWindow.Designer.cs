namespace Ralvirix.Telnezo.Common.DLNA.Configuration
{
    partial class ProxyAuthenticationWindow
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
            this.RealmCaptionLabel = new System.Windows.Forms.Label();
            this.RealmLabel = new System.Windows.Forms.Label();
            this.UserNameLabel = new System.Windows.Forms.Label();
            this.UserNameTextBox = new System.Windows.Forms.TextBox();
            this.PasswordLabel = new System.Windows.Forms.Label();
            this.PasswordTextBox = new System.Windows.Forms.TextBox();
            this.SaveAuthInfoCheckBox = new System.Windows.Forms.CheckBox();
            this.OkButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // RealmCaptionLabel
            // 
            this.RealmCaptionLabel.AutoSize = true;
            this.RealmCaptionLabel.Location = new System.Drawing.Point(12, 15);
            this.RealmCaptionLabel.Name = "RealmCaptionLabel";
            this.RealmCaptionLabel.Size = new System.Drawing.Size(81, 13);
            this.RealmCaptionLabel.TabIndex = 0;
            this.RealmCaptionLabel.Text = "Authentication:";
            // 
            // RealmLabel
            // 
            this.RealmLabel.AutoEllipsis = true;
            this.RealmLabel.Location = new System.Drawing.Point(110, 15);
            this.RealmLabel.Name = "RealmLabel";
            this.RealmLabel.Size = new System.Drawing.Size(222, 13);
            this.RealmLabel.TabIndex = 1;
            // 
            // UserNameLabel
            // 
            this.UserNameLabel.AutoSize = true;
            this.UserNameLabel.Location = new System.Drawing.Point(12, 44);
            this.UserNameLabel.Name = "UserNameLabel";
            this.UserNameLabel.Size = new System.Drawing.Size(61, 13);
            this.UserNameLabel.TabIndex = 2;
            this.UserNameLabel.Text = "User name:";
            // 
            // UserNameTextBox
            // 
            this.UserNameTextBox.Location = new System.Drawing.Point(110, 41);
            this.UserNameTextBox.Name = "UserNameTextBox";
            this.UserNameTextBox.Size = new System.Drawing.Size(222, 20);
            this.UserNameTextBox.TabIndex = 3;
            // 
            // PasswordLabel
            // 
            this.PasswordLabel.AutoSize = true;
            this.PasswordLabel.Location = new System.Drawing.Point(12, 70);
            this.PasswordLabel.Name = "PasswordLabel";
            this.PasswordLabel.Size = new System.Drawing.Size(56, 13);
            this.PasswordLabel.TabIndex = 4;
            this.PasswordLabel.Text = "Password:";
            // 
            // PasswordTextBox
            // 
            this.PasswordTextBox.Location = new System.Drawing.Point(110, 67);
            this.PasswordTextBox.Name = "PasswordTextBox";
            this.PasswordTextBox.Size = new System.Drawing.Size(222, 20);
            this.PasswordTextBox.TabIndex = 5;
            this.PasswordTextBox.UseSystemPasswordChar = true;
            // 
            // SaveAuthInfoCheckBox
            // 
            this.SaveAuthInfoCheckBox.AutoSize = true;
            this.SaveAuthInfoCheckBox.Location = new System.Drawing.Point(110, 95);
            this.SaveAuthInfoCheckBox.Name = "SaveAuthInfoCheckBox";
            this.SaveAuthInfoCheckBox.Size = new System.Drawing.Size(95, 17);
            this.SaveAuthInfoCheckBox.TabIndex = 6;
            this.SaveAuthInfoCheckBox.Text = "Save password";
            this.SaveAuthInfoCheckBox.UseVisualStyleBackColor = true;
            // 
            // OkButton
            // 
            this.OkButton.Location = new System.Drawing.Point(176, 134);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(75, 23);
            this.OkButton.TabIndex = 7;
            this.OkButton.Text = "OK";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += new System.EventHandler(this.OkButton_Click);
            // 
            // CancelButton
            // 
            this.CancelButton.Location = new System.Drawing.Point(257, 134);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(75, 23);
            this.CancelButton.TabIndex = 8;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // ProxyAuthenticationWindow
            // 
            // The field CancelButton hides Form.CancelButton, so the form property is set via base.
            this.AcceptButton = this.OkButton;
            base.CancelButton = this.CancelButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(344, 169);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.SaveAuthInfoCheckBox);
            this.Controls.Add(this.PasswordTextBox);
            this.Controls.Add(this.PasswordLabel);
            this.Controls.Add(this.UserNameTextBox);
            this.Controls.Add(this.UserNameLabel);
            this.Controls.Add(this.RealmLabel);
            this.Controls.Add(this.RealmCaptionLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProxyAuthenticationWindow";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Proxy Authentication";
            this.Load += new System.EventHandler(this.ProxyAuthenticationWindow_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label RealmCaptionLabel;
        private System.Windows.Forms.Label RealmLabel;
        private System.Windows.Forms.Label UserNameLabel;
        private System.Windows.Forms.TextBox UserNameTextBox;
        private System.Windows.Forms.Label PasswordLabel;
        private System.Windows.Forms.TextBox PasswordTextBox;
        private System.Windows.Forms.CheckBox SaveAuthInfoCheckBox;
        private System.Windows.Forms.Button OkButton;
        private new System.Windows.Forms.Button CancelButton;
    }
}
