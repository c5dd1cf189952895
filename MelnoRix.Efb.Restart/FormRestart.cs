/*
 * Shows a small fixed dialog that names a program. Once the dialog is on screen, the UI thread
 * waits until no process of that name is listed, starts the program's .exe from this application's
 * own folder, and waits until the program appears or ends. The dialog then closes itself, and any
 * failure during this is reported in a message box first.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;


namespace MelnoRix.Efb.Restart
{
    public class FormRestart : Form
    {
        #region Private fields
        /// <summary>
        /// Name without extension, used both to look the program up in the process list and as the
        /// base of the file name that is started.
        /// </summary>
        private readonly string processName;
        private string processToStart;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblText;
        #endregion


        #region Constructor
        public FormRestart(string processName)
        {
            this.processName = processName;
            InitializeComponent();

            // Replaces the designer's default label text with one naming the program.
            lblText.Text = string.Format("Starting '{0}' - Please wait ...", processName);
        }
        #endregion


        #region Event overrides
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Paints the label now, because the work below blocks the UI thread and no paint
            // message is handled until it returns.
            lblText.Refresh();
            
            // Runs synchronously on the UI thread, so the dialog stays frozen until the program is
            // found running or has ended.
            CheckAndStartApplication();
            
            // Reached after success and after a reported failure alike, because
            // CheckAndStartApplication catches every exception itself.
            Close();
        }
        #endregion


        #region Private methods
        private void CheckAndStartApplication()
        {
            try
            {
                // Check if exe already running. if so, wait for it to finish.
                bool isActive = true;
                while (isActive)
                {
                    isActive = (Process.GetProcessesByName(processName).Length != 0);
                    // Polls every 500 ms with no timeout; the loop ends only once no process of
                    // this name is listed.
                    Thread.Sleep(500);
                }

                Thread.Sleep(1000);

                // For processName "App", the file started is "<startup folder>\App.exe".
                processToStart = System.IO.Path.Combine(Application.StartupPath, processName);
                var process = Process.Start(string.Format("{0}.exe", processToStart));

                // Wait till started before closing
                isActive = true;
                // Returns once a process with this name is listed, or once the started program has
                // ended, polling every 100 ms.
                while (isActive && !process.HasExited)
                {
                    isActive = (Process.GetProcessesByName(processName).Length == 0);
                    Thread.Sleep(100);
                }
                process.Dispose();
            }
            catch (Exception e)
            {
                // Catches any exception from the waits or the start, so OnShown still goes on to
                // Close.
                MessageBox.Show(string.Format("Could not start process '{0}' due to:\n\n{1}", processName, e), "Restarter", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion


        #region Boilerplate Code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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
            this.lblText = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblText
            // 
            this.lblText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblText.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblText.Location = new System.Drawing.Point(0, 0);
            this.lblText.Name = "lblText";
            this.lblText.Size = new System.Drawing.Size(423, 60);
            this.lblText.TabIndex = 1;
            this.lblText.Text = "Restarting MelnoRix EFB Server. Please wait ...";
            this.lblText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FormRestart
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(423, 60);
            this.Controls.Add(this.lblText);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormRestart";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Restart";
            this.ResumeLayout(false);
        }
        #endregion
        #endregion
    }
}
