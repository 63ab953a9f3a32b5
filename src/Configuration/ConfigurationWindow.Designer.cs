namespace Ralvirix.Telnezo.Common.DLNA.Configuration
{
    partial class ConfigurationWindow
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigurationWindow));
            this.CloseButton = new System.Windows.Forms.Button();
            this.ShowQrCodeLink = new System.Windows.Forms.LinkLabel();
            this.RegisteredDeviceLavel = new System.Windows.Forms.Label();
            this.RegisteredDeviceList = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.DeviceImageList = new System.Windows.Forms.ImageList(this.components);
            this.SelectAllButton = new System.Windows.Forms.Button();
            this.DeselectAllButton = new System.Windows.Forms.Button();
            this.DeleteSelectionButton = new System.Windows.Forms.Button();
            this.RefreshButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // CloseButton
            // 
            resources.ApplyResources(this.CloseButton, "CloseButton");
            this.CloseButton.BackColor = System.Drawing.Color.Transparent;
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.UseVisualStyleBackColor = false;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // ShowQrCodeLink
            // 
            resources.ApplyResources(this.ShowQrCodeLink, "ShowQrCodeLink");
            this.ShowQrCodeLink.Name = "ShowQrCodeLink";
            this.ShowQrCodeLink.TabStop = true;
            this.ShowQrCodeLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ShowQrCodeLink_LinkClicked);
            // 
            // RegisteredDeviceLavel
            // 
            resources.ApplyResources(this.RegisteredDeviceLavel, "RegisteredDeviceLavel");
            this.RegisteredDeviceLavel.Name = "RegisteredDeviceLavel";
            // 
            // RegisteredDeviceList
            // 
            resources.ApplyResources(this.RegisteredDeviceList, "RegisteredDeviceList");
            this.RegisteredDeviceList.CheckBoxes = true;
            this.RegisteredDeviceList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.RegisteredDeviceList.FullRowSelect = true;
            this.RegisteredDeviceList.GridLines = true;
            this.RegisteredDeviceList.LargeImageList = this.DeviceImageList;
            this.RegisteredDeviceList.MultiSelect = false;
            this.RegisteredDeviceList.Name = "RegisteredDeviceList";
            this.RegisteredDeviceList.SmallImageList = this.DeviceImageList;
            this.RegisteredDeviceList.UseCompatibleStateImageBehavior = false;
            this.RegisteredDeviceList.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // DeviceImageList
            // 
            this.DeviceImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("DeviceImageList.ImageStream")));
            this.DeviceImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.DeviceImageList.Images.SetKeyName(0, "");
            // 
            // SelectAllButton
            // 
            resources.ApplyResources(this.SelectAllButton, "SelectAllButton");
            this.SelectAllButton.Name = "SelectAllButton";
            this.SelectAllButton.UseVisualStyleBackColor = true;
            this.SelectAllButton.Click += new System.EventHandler(this.SelectAllButton_Click);
            // 
            // DeselectAllButton
            // 
            resources.ApplyResources(this.DeselectAllButton, "DeselectAllButton");
            this.DeselectAllButton.Name = "DeselectAllButton";
            this.DeselectAllButton.UseVisualStyleBackColor = true;
            this.DeselectAllButton.Click += new System.EventHandler(this.DeselectAllButton_Click);
            // 
            // DeleteSelectionButton
            // 
            resources.ApplyResources(this.DeleteSelectionButton, "DeleteSelectionButton");
            this.DeleteSelectionButton.Name = "DeleteSelectionButton";
            this.DeleteSelectionButton.UseVisualStyleBackColor = true;
            this.DeleteSelectionButton.Click += new System.EventHandler(this.DeleteSelectionButton_Click);
            // 
            // RefreshButton
            // 
            resources.ApplyResources(this.RefreshButton, "RefreshButton");
            this.RefreshButton.Name = "RefreshButton";
            this.RefreshButton.UseVisualStyleBackColor = true;
            this.RefreshButton.Click += new System.EventHandler(this.RefreshButton_Click);
            // 
            // ConfigurationWindow
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.DeleteSelectionButton);
            this.Controls.Add(this.DeselectAllButton);
            this.Controls.Add(this.RefreshButton);
            this.Controls.Add(this.SelectAllButton);
            this.Controls.Add(this.RegisteredDeviceList);
            this.Controls.Add(this.RegisteredDeviceLavel);
            this.Controls.Add(this.ShowQrCodeLink);
            this.Controls.Add(this.CloseButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigurationWindow";
            this.Load += new System.EventHandler(this.ConfigurationWindow_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button CloseButton;
        private System.Windows.Forms.LinkLabel ShowQrCodeLink;
        private System.Windows.Forms.Label RegisteredDeviceLavel;
        private System.Windows.Forms.ListView RegisteredDeviceList;
        private System.Windows.Forms.Button SelectAllButton;
        private System.Windows.Forms.Button DeselectAllButton;
        private System.Windows.Forms.Button DeleteSelectionButton;
        private System.Windows.Forms.ImageList DeviceImageList;
        private System.Windows.Forms.Button RefreshButton;
        private System.Windows.Forms.ColumnHeader columnHeader1;
    }
}
