/*
 * Runs a list of installer files one after another on a worker thread, reports progress in a list
 * box, and can restart a program afterwards. The constructor splits the '|' separated argument
 * string, and OnShown waits on the UI thread until the named process is gone before it starts
 * UpdateThread. For each installer, the worker reads a build number from the file name, starts the
 * installer, waits for it to end, and compares that build number with the one stored in the
 * registry. The worker reaches the controls only through syncContext.Send, and it ends by deleting
 * downloaded installers and enabling Finish. Finish restarts the program only when installSuccess
 * is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;


namespace MelnoRix.Efb.Restart
{
    public class FormUpdate : Form
    {
        #region Private fields
        /// <summary>
        /// Undefined is the default value and is kept when the checked process name contains
        /// neither "server" nor "client".
        /// </summary>
        private enum ComponentTypes { Undefined, Client, Server }
        /// <summary>
        /// Every argument part after the first two, in the order given; the worker runs them in
        /// this order.
        /// </summary>
        private readonly List<string> listOfFilesToStart;
        private readonly string processToCheck;
        /// <summary>
        /// Captured on the thread that builds the form, after its controls exist; Send from the
        /// worker runs a callback on that thread and blocks the worker until the callback returns.
        /// </summary>
        private readonly SynchronizationContext syncContext;
        private readonly string processToRestart;
        private Thread threadUpdate;
        /// <summary>
        /// Set by Cancel on the UI thread and read by the worker only at the start of each
        /// installer, so an installer that is already running is not stopped.
        /// </summary>
        private bool mustCancelUpdate;
        private readonly ComponentTypes componentType;
        private readonly string componentName;
        private readonly RegistryHandler registry;
        /// <summary>
        /// Reset to false at the start of each installer and set true only after that installer's
        /// build number is verified, so it ends true only when every listed file installed and the
        /// list was not empty.
        /// </summary>
        private bool installSuccess;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnFinish;
        private System.Windows.Forms.ListBox listBoxControl1;
        #endregion

        #region Constructor
        public FormUpdate(string args)
        {
            InitializeComponent();
            registry = new RegistryHandler();

            // first part are the args
            // - items 0    is the name of process we should wait for
            // - items 1    is the name of process we should restart
            // - other items are filenames to open to let installers setup/update
            // each of these are separated by '|'
            var splittedArgs = args.Split('|');
            processToCheck = splittedArgs[0];
            processToRestart = splittedArgs[1];

            // "server" is tested first, so a name that contains both words counts as Server; both
            // tests ignore case.
            if (processToCheck.ToLowerInvariant().Contains("server"))
            {
                componentType = ComponentTypes.Server;
            }
            else if (processToCheck.ToLowerInvariant().Contains("client"))
            {
                componentType = ComponentTypes.Client;
            }

            switch (componentType)
            {
                case ComponentTypes.Client:
                    componentName = "Client";
                    break;
                case ComponentTypes.Server:
                    componentName = "Server";
                    break;
                default:
                    // With an empty name, the registry subkeys built later end in an empty
                    // segment.
                    componentName = "";
                    listBoxControl1.Items.Add("*** could not recognize component type ***");
                    break;
            }

            listOfFilesToStart = new List<string>();
            // Starting at index 2 skips the two process names; with exactly two parts the list
            // stays empty and nothing is installed.
            for (var i = 2; i < splittedArgs.Length; i++)
            {
                listOfFilesToStart.Add(splittedArgs[i]);
            }

            btnCancel.Click += OnButtonCancelClick;
            btnFinish.Click += OnButtonFinishClick;
            // Finish is enabled only by OnFinishedSynchronized, after the worker has finished its
            // loop and the deletion step.
            btnFinish.Enabled = false;

            syncContext = AsyncOperationManager.SynchronizationContext;
            listBoxControl1.Items.Add(string.Format("{0} {1} update started.", GetTimestampShort(DateTime.Now), componentName));
        }
        #endregion


        #region Event overrides
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Paints the first list line before the wait below blocks the UI thread.
            listBoxControl1.Refresh();

            // Check if exe already running. if so, wait for it to finish.
            bool isActive = true;
            while(isActive)
            {
                // Polls every 100 ms with no timeout; the worker starts only once no process of
                // this name is listed.
                isActive = (Process.GetProcessesByName(processToCheck).Length != 0);
                Thread.Sleep(100);
            }
            
            mustCancelUpdate = false;
            threadUpdate = new Thread(UpdateThread);
            threadUpdate.Start();
        }


        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);

            // Only a close by the user is refused while the worker is alive; other close reasons
            // go through.
            if (e.CloseReason == CloseReason.UserClosing && threadUpdate.IsAlive)
            {
                e.Cancel = true;
            }
        }
        #endregion


        #region Event handler implementations
        private void OnButtonFinishClick(object sender, EventArgs e)
        {
            // try to close thread smoothly
            if (threadUpdate.IsAlive)
            {
                // Finish is enabled by the worker's last Send, so the thread is at or near its
                // end; the wait is capped at 3000 ms.
                threadUpdate.Join(3000);
            }

            // restart EFB
            if (installSuccess)
            {
                // Starts the restart target exactly as it was given in the arguments, with no
                // folder added.
                Process.Start(processToRestart);
            }
            Close();
        }


        private void OnButtonCancelClick(object sender, EventArgs e)
        {
            // Disabled so the request is made once; it is never re-enabled.
            btnCancel.Enabled = false;
            mustCancelUpdate = true;
        }
        #endregion


        #region Private methods
        private void UpdateThread()
        {
            foreach (var file in listOfFilesToStart)
            {
                // Cleared before every check, so any break below leaves installSuccess false.
                installSuccess = false;
                if (mustCancelUpdate)
                {
                    break;
                }

                if (!File.Exists(file))
                {
                    // Each break skips the remaining files but still runs DeleteInstallers and
                    // enables Finish.
                    syncContext.Send(OnUpdateListBoxSynchronized, "Installer doesn't exist. Press Finish to quit.");
                    break;
                }

                int buildNumber;
                if (!TryGetBuildNumber(file, out buildNumber))
                {
                    syncContext.Send(OnUpdateListBoxSynchronized, "Could not read build number from file name. Press Finish to quit.");
                    break;
                }

                var updateText = string.Format("{0} Running update '{1}'. Please wait ...", GetTimestampShort(DateTime.Now), Path.GetFileName(file));
                syncContext.Send(OnUpdateListBoxSynchronized, updateText);

                // The running installer is looked for under its file name without extension; one
                // that has ended already, or runs under another name, ends the wait by HasExited.
                var processName = Path.GetFileNameWithoutExtension(file);
                Process process;
                if (StartAndGetProcess(file, out process))
                {
                    // make sure process started
                    bool isActive = true;
                    while (isActive && !process.HasExited)
                    {
                        isActive = (Process.GetProcessesByName(processName).Length == 0);
                        Thread.Sleep(100);
                    }

                    // updates starts new thread, so we must wait for it to exit too.
                    var mustWait = true;
                    // Exited is raised only when EnableRaisingEvents is set. It fires on another
                    // thread and clears mustWait through the closure; the handler is added first.
                    // It may not fire for an installer that has ended already, so HasExited ends
                    // the wait too.
                    process.Exited += (o, args) => { mustWait = false; };
                    process.EnableRaisingEvents = true;
                    while (mustWait && !process.HasExited)
                    {
                        Thread.Sleep(100);
                    }
                    process.Dispose();

                    // A build number that is missing from the registry or different is treated as
                    // a cancelled install, and the remaining files are skipped.
                    if (!VerifyBuildNumberInstalled(buildNumber))
                    {
                        syncContext.Send(OnUpdateListBoxSynchronized, string.Format("It seems that the update for build {0} was cancelled. Press Finish to quit.", buildNumber));
                        break;
                    }

                    syncContext.Send(OnUpdateListBoxSynchronized, string.Format("Update for build {0} successfully done.", buildNumber));
                    installSuccess = true;
                }
                else
                {
                    syncContext.Send(OnUpdateListBoxSynchronized, "Could not start process, or process was cancelled. Press Finish to quit.");
                    break;
                }
            }

            // Runs after every way out of the loop, including a cancel, an empty list and a
            // failure.
            DeleteInstallers();
            syncContext.Send(OnFinishedSynchronized, null);
        }


        /// <summary>
        /// Reads InstallationSuccess from the component's subkey in the native registry view, and
        /// falls back to the Wow6432Node view when that value is missing or empty. It returns true
        /// only when the value parses to buildNumberToVerify, for example "345" for build 345; no
        /// value in either view gives false.
        /// </summary>
        private bool VerifyBuildNumberInstalled(int buildNumberToVerify)
        {
            var subKey = string.Format(@"SOFTWARE\MelnoRix\EFB2\{0}", componentName);
            var subKeyWow64 = string.Format(@"SOFTWARE\Wow6432Node\MelnoRix\EFB2\{0}", componentName);

            var installedBuildNumberStr = "";
            if (registry.VerifyIsAvailable(RegistryMainKeys.HKLM, subKey, "InstallationSuccess"))
            {
                installedBuildNumberStr = registry.GetString(RegistryMainKeys.HKLM, subKey, "InstallationSuccess");
            }

            if (string.IsNullOrEmpty(installedBuildNumberStr) && registry.VerifyIsAvailable(RegistryMainKeys.HKLM, subKeyWow64, "InstallationSuccess"))
            {
                installedBuildNumberStr = registry.GetString(RegistryMainKeys.HKLM, subKeyWow64, "InstallationSuccess");
            }

            if (string.IsNullOrEmpty(installedBuildNumberStr))
            {
                return false;
            }

            return (int.Parse(installedBuildNumberStr) == buildNumberToVerify);
        }


        private bool TryGetBuildNumber(string file, out int buildNo)
        {
            // buildNo keeps int.MinValue whenever false is returned.
            buildNo = int.MinValue;
            try
            {
                var matches = Regex.Matches(file, @"Update_(\d{1,}).(\d{1,}).(\d{1,}).(\d{1,}).exe");
                buildNo = int.Parse(matches[0].Groups[3].Value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        private bool StartAndGetProcess(string file, out Process process)
        {
            process = null;
            try
            {
                // A null result, when no new process was started, counts as a failure just as an
                // exception does.
                process = Process.Start(file);
                return (process != null);
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Only files in DataFolder\Updates whose names start with "melnorix." (any case) are
        /// deleted. Subfolders are left alone. If neither registry view yields an existing folder,
        /// nothing is deleted.
        /// </summary>
        private void DeleteInstallers()
        {
            var subKey = string.Format(@"SOFTWARE\MelnoRix\EFB2\{0}", componentName);
            var subKeyWow64 = string.Format(@"SOFTWARE\Wow6432Node\MelnoRix\EFB2\{0}", componentName);

            var folderPath = "";
            // The Wow6432Node view is read only when the native value is absent, not when it names
            // a folder that does not exist.
            if (registry.VerifyIsAvailable(RegistryMainKeys.HKLM, subKey, "DataFolder"))
            {
                folderPath = registry.GetString(RegistryMainKeys.HKLM, subKey, "DataFolder");
            }
            else if (registry.VerifyIsAvailable(RegistryMainKeys.HKLM, subKeyWow64, "DataFolder"))
            {
                folderPath = registry.GetString(RegistryMainKeys.HKLM, subKeyWow64, "DataFolder");
            }

            if (!Directory.Exists(folderPath))
            {
                return;
            }

            var updFolder = Path.Combine(folderPath, "Updates");
            if (!Directory.Exists(updFolder))
            {
                return;
            }

            var di = new DirectoryInfo(updFolder);
            foreach (var fi in di.GetFiles())
            {
                if (fi.Name.ToLowerInvariant().StartsWith("melnorix."))
                {
                    // A locked file, or one whose access is denied, stays; the others are deleted.
                    try
                    {
                        fi.Delete();
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                    }
                }
            }
        }


        private void OnFinishedSynchronized(object state)
        {
            btnCancel.Enabled = false;
            btnFinish.Enabled = true;
            // Runs on the UI thread through Send once the worker has left its loop, so Cancel no
            // longer has any effect and is disabled.
            btnFinish.Focus();
        }


        private void OnUpdateListBoxSynchronized(object state)
        {
            var text = (string)state;
            listBoxControl1.Items.Add(text);
            // Refresh paints the new line at once instead of waiting for the next paint message.
            listBoxControl1.Refresh();
        }


        public static string GetTimestampShort(DateTime subject)
        {
            // Uses a 24-hour clock with milliseconds, for example "14:05:09.123".
            return string.Format("{0:HH:mm:ss.fff}", subject);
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
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnFinish = new System.Windows.Forms.Button();
            this.listBoxControl1 = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Location = new System.Drawing.Point(423, 139);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 26);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnFinish
            // 
            this.btnFinish.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnFinish.Location = new System.Drawing.Point(332, 139);
            this.btnFinish.Name = "btnFinish";
            this.btnFinish.Size = new System.Drawing.Size(85, 26);
            this.btnFinish.TabIndex = 4;
            this.btnFinish.Text = "&Finish";
            this.btnFinish.UseVisualStyleBackColor = true;
            // 
            // listBoxControl1
            // 
            this.listBoxControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listBoxControl1.FormattingEnabled = true;
            this.listBoxControl1.Location = new System.Drawing.Point(12, 12);
            this.listBoxControl1.Name = "listBoxControl1";
            this.listBoxControl1.Size = new System.Drawing.Size(496, 121);
            this.listBoxControl1.TabIndex = 3;
            // 
            // FormUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(520, 177);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnFinish);
            this.Controls.Add(this.listBoxControl1);
            this.Name = "FormUpdate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Software update";
            this.ResumeLayout(false);
        }
        #endregion
        #endregion
    }
}
