/*
 * Borderless, topmost, half-transparent window for the updater. It reads the target version,
 * install folder, base URL and main executable from the command line and builds an UpdateManager.
 * Once the form is shown, it runs the update and feeds status text and progress into the label and
 * bar. A failure shows a message box and exits.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Update.Updater;

namespace Updater
{
  public class MainForm : Form
  {
    private Label lblStatus;
    private ProgressBar progressBar;
    private System.ComponentModel.IContainer? components = null;

    public MainForm()
    {
      InitializeComponent();
      // 1. 從命令列獲取參數
      string[] args = Environment.GetCommandLineArgs();
      // Index 0 is the executable's own path, so the four required arguments need a length of at
      // least 5.
      if (args.Length < 5)
      {
        MessageBox.Show("參數不足，請透過 Launcher 啟動。");
        // The message loop has not started yet, so the form closes itself once it loads.
        this.Load += (s, e) => Close();
      }
      else
      {
        string targetVersion = args[1];
        string installDir = args[2];
        string baseUrl = args[3];
        string mainAppExe = args[4];

        // 2. 初始化 UpdateManager
        UpdateManager manager = new UpdateManager(targetVersion, installDir, baseUrl, mainAppExe);

        // 3. 當視窗顯示後開始執行更新
        this.Shown += async (s, e) =>
        {
          // The async event handler returns void, so this catch is the only place an update
          // failure is handled.
          try
          {
            await manager.StartUpdateAsync((msg, progress) =>
            {
              lblStatus.Text = msg;
              // ProgressBar keeps its default 0–100 range, so a value outside it throws and lands
              // in the catch below.
              progressBar.Value = progress;
            });
          }
          catch (Exception ex)
          {
            MessageBox.Show("更新發生錯誤: " + ex.Message);
            // Application.Exit closes the form after the error message, ending the updater.
            Application.Exit();
          }
        };
      }
    }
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
      lblStatus = new Label();
      progressBar = new ProgressBar();
      SuspendLayout();
      // 
      // lblStatus
      // 
      lblStatus.AutoSize = true;
      lblStatus.Font = new Font("Microsoft JhengHei UI", 13F);
      lblStatus.Location = new Point(12, 19);
      lblStatus.Name = "lblStatus";
      lblStatus.Size = new Size(61, 23);
      lblStatus.TabIndex = 0;
      lblStatus.Text = "label1";
      // 
      // progressBar
      // 
      progressBar.Location = new Point(12, 58);
      progressBar.Name = "progressBar";
      progressBar.Size = new Size(569, 23);
      progressBar.TabIndex = 1;
      // 
      // MainForm
      // 
      AutoScaleDimensions = new SizeF(7F, 15F);
      AutoScaleMode = AutoScaleMode.Font;
      ClientSize = new Size(593, 117);
      Controls.Add(progressBar);
      Controls.Add(lblStatus);
      FormBorderStyle = FormBorderStyle.None;
      Name = "MainForm";
      Opacity = 0.75D;
      StartPosition = FormStartPosition.CenterScreen;
      Text = "MainForm";
      TopMost = true;
      ResumeLayout(false);
      PerformLayout();
    }
  }
}
