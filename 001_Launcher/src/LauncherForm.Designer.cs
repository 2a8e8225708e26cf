namespace Launcher
{
    partial class LauncherForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            lblStatus = new Label();
            SuspendLayout();
            // 
            // lblStatus
            // 
            lblStatus.AutoSize = true;
            lblStatus.Font = new Font("Microsoft JhengHei UI", 20F, FontStyle.Bold);
            lblStatus.Location = new Point(12, 41);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(232, 35);
            lblStatus.TabIndex = 0;
            lblStatus.Text = "系統更新檢查中....";
            // 
            // LauncherForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(507, 117);
            Controls.Add(lblStatus);
            FormBorderStyle = FormBorderStyle.None;
            Name = "LauncherForm";
            Opacity = 0.75;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "LauncherForm";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private Label lblStatus;
    }
}
