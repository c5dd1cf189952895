/*
 * All forms run on one shared STA thread that is fed through UiThreadWork. Run queues a form and
 * polls it every 100 ms until Finish is enabled, then collects its list lines, clicks Finish and
 * waits up to 60 seconds for it to close. Each test starts with the SOFTWARE\MelnoRix registry
 * tree cleared and a temp folder holding Updates and a copy of EfbStandIn.exe as
 * EfbServerProgram.exe. Dispose kills any program copy that was started again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MelnoRix.Efb.Restart;
using Microsoft.Win32;
using Xunit;

namespace MelnoRix.Efb.Tests
{
    /// <summary>
    /// Runs the restart tool's forms against the stand-in program (stubs/EfbStandIn), with the
    /// registry kept in a temporary folder.
    /// </summary>
    public class RestartTests : IDisposable
    {
        private static readonly string StandIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EfbStandIn.exe");
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string updates;
        private readonly string program;

        static RestartTests()
        {
            // The static constructor sets this before any test touches Registry; started
            // installers inherit the environment, so their writes land in the same temporary store
            // the forms read.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "MelnoRix.Efb.Tests.Registry"));
        }

        public RestartTests()
        {
            // Passing false raises no error when the tree is absent; clearing it keeps a value
            // left by an earlier test from making a later check pass.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\MelnoRix", false);
            updates = Path.Combine(folder, "Updates");
            Directory.CreateDirectory(updates);
            // The program sits in the folder above Updates, which is also the folder an installer
            // copy records as DataFolder.
            program = Path.Combine(folder, "EfbServerProgram.exe");
            File.Copy(StandIn, program);
        }

        public void Dispose()
        {
            // Finish can start the program again, so remaining copies are killed and awaited
            // before the folder is deleted.
            foreach (var process in Process.GetProcessesByName("EfbServerProgram"))
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(folder, true);
        }

        private string Installer(string name)
        {
            var file = Path.Combine(updates, name);
            File.Copy(StandIn, file);
            return file;
        }

        private static void Command(string name, string arguments)
        {
            // Blocks until the command ends, so the mode or attribute change is in place when this
            // returns.
            using (var process = Process.Start(new ProcessStartInfo(name, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// A program that ends at once and is listed as its shell, not under its own name.
        /// </summary>
        private static string Script(string file)
        {
            File.WriteAllText(file, "#!/bin/sh\n");
            Command("chmod", "+x " + file);
            return file;
        }

        /// <summary>
        /// All forms run one after another on one thread, as in the tool: Mono's Windows Forms
        /// hands work from other threads to the first thread that made a form.
        /// </summary>
        private static readonly BlockingCollection<Action> UiThreadWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            // As a background thread it does not keep the test process alive; queued actions run
            // one at a time, in the order they were added.
            var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            // The apartment state can only be set before the thread is started.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Runs the form as Main does; onTick is called every 100 ms while it is open. Returns the
        /// update's list once Finish is enabled, then clicks Finish.
        /// </summary>
        private static List<string> Run(Func<Form> create, Action<Form> onTick = null)
        {
            var lines = new List<string>();
            var closed = new ManualResetEventSlim();
            UiThreadWork.Add(() =>
            {
                try
                {
                    var form = create();
                    // A Windows Forms timer ticks on this same thread, so onTick and the control
                    // lookups reach the form from the thread that owns it.
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (sender, e) =>
                    {
                        onTick?.Invoke(form);
                        // Controls looks up the form's direct children by Name and yields null
                        // when none has that name.
                        var finish = form.Controls["btnFinish"];
                        if (finish != null && finish.Enabled)
                        {
                            timer.Stop();
                            // The lines are copied before the click, because closing the form ends
                            // the Application.Run below.
                            lines.AddRange(((ListBox)form.Controls["listBoxControl1"]).Items.Cast<string>());
                            ((Button)finish).PerformClick();
                        }
                    };
                    timer.Start();
                    Application.Run(form);
                    timer.Dispose();
                }
                finally
                {
                    // Set in finally so the waiting test is released even if creating or running
                    // the form throws.
                    closed.Set();
                }
            });
            // A form still open after 60 seconds fails the test instead of hanging it; the event
            // also makes the lines filled on the UI thread visible here.
            Assert.True(closed.Wait(60000));
            return lines;
        }

        private List<string> RunUpdate(string processToCheck, params string[] installers)
        {
            // The argument is joined with '|' as Main expects for FormUpdate, with this test's
            // program in second place.
            return Run(() => new FormUpdate(string.Join("|", new[] { processToCheck, program }.Concat(installers))));
        }

        [Fact]
        public void RestartWaitsForTheProgramToEndThenStartsItAgain()
        {
            // The process id in the name keeps concurrent test runs from seeing each other's
            // processes.
            var name = "EfbServerRestart" + Process.GetCurrentProcess().Id;
            var file = Path.Combine(Application.StartupPath, name + ".exe");
            File.Copy(StandIn, file, true);
            try
            {
                // This copy has no Update_ version in its name, so it runs about three seconds and
                // then ends, which the form has to wait for.
                using (var running = Process.Start(file))
                {
                    Run(() => new FormRestart(name));
                    Assert.True(running.HasExited);
                }
                var restarted = Process.GetProcessesByName(name);
                Assert.NotEmpty(restarted);
                // Awaited so the restarted copy has ended before its file is deleted.
                restarted[0].WaitForExit();
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void RestartClosesWhenTheStartedProgramEndsUnseen()
        {
            var name = "EfbServerScript" + Process.GetCurrentProcess().Id;
            var file = Script(Path.Combine(Application.StartupPath, name + ".exe"));
            try
            {
                // Passes when the form reaches Finish and closes within the time limit, although
                // no process of that name is ever seen.
                Run(() => new FormRestart(name));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void UpdateRunsEachInstallerDeletesThemAndFinishRestartsTheProgram()
        {
            // Each installer copy records its build number, the third part of its version (345,
            // then 346), as InstallationSuccess under the Server key, since its name holds
            // 'Server'.
            var lines = RunUpdate("EfbServerProgram",
                Installer("MelnoRix.EFB2.Server_Update_2.1.345.0.exe"),
                Installer("MelnoRix.EFB2.Server_Update_2.1.346.0.exe"));

            Assert.EndsWith(" Server update started.", lines[0]);
            Assert.Contains("Update for build 345 successfully done.", lines);
            Assert.Equal("Update for build 346 successfully done.", lines.Last());
            Assert.Empty(Directory.GetFiles(updates));
            Assert.NotEmpty(Process.GetProcessesByName("EfbServerProgram"));
        }

        [Theory]
        [InlineData("EfbServerProgram", "MelnoRix.EFB2.Server_Update_2.1.345.0.exe", false, "Installer doesn't exist. Press Finish to quit.")]
        [InlineData("EfbServerProgram", "MelnoRix.EFB2.Server_Update.exe", true, "Could not read build number from file name. Press Finish to quit.")]
        [InlineData("EfbProgram", "MelnoRix.EFB2.Server_Update_2.1.345.0.exe", true, "It seems that the update for build 345 was cancelled. Press Finish to quit.")]
        public void UpdateStopsOnAFaultyInstallerAndRestartsNothing(string processToCheck, string installerName, bool installerExists, string message)
        {
            // With installerExists false only the path is built, so the form gets an installer
            // that does not exist.
            var installer = installerExists ? Installer(installerName) : Path.Combine(updates, installerName);

            Assert.Equal(message, RunUpdate(processToCheck, installer).Last());
            Assert.Empty(Process.GetProcessesByName("EfbServerProgram"));
        }

        [Fact]
        public void UpdateGoesOnWhenTheInstallerEndsUnseen()
        {
            // The script records no InstallationSuccess, so the form has to report a cancelled
            // update rather than wait.
            var installer = Script(Path.Combine(updates, "MelnoRix.EFB2.Server_Update_2.1.345.0.exe"));

            Assert.Equal("It seems that the update for build 345 was cancelled. Press Finish to quit.", RunUpdate("EfbServerProgram", installer).Last());
        }

        [Fact]
        public void UpdateKeepsAFileThatCannotBeDeletedAndFinishes()
        {
            var installer = Installer("MelnoRix.EFB2.Server_Update_2.1.345.0.exe");
            var locked = Installer("melnorix.locked");
            // chattr +i makes the file immutable, so deleting it fails.
            Command("chattr", "+i " + locked);
            try
            {
                Assert.Equal("Update for build 345 successfully done.", RunUpdate("EfbServerProgram", installer).Last());
                // Only the file that could not be deleted stays; the installer itself is gone.
                Assert.Equal(new[] { locked }, Directory.GetFiles(updates));
                Assert.NotEmpty(Process.GetProcessesByName("EfbServerProgram"));
            }
            finally
            {
                // Cleared in finally, since Dispose could not delete the folder while an immutable
                // file is in it.
                Command("chattr", "-i " + locked);
            }
        }

        [Fact]
        public void CancelStopsBeforeTheNextInstaller()
        {
            var lines = Run(() => new FormUpdate(string.Join("|", "EfbServerProgram", program,
                    Installer("MelnoRix.EFB2.Server_Update_2.1.345.0.exe"),
                    Installer("MelnoRix.EFB2.Server_Update_2.1.346.0.exe"))),
                form =>
                {
                    // More than one line means the first installer has reported; Cancel is clicked
                    // from then on, so the second installer must never be mentioned.
                    if (((ListBox)form.Controls["listBoxControl1"]).Items.Count > 1)
                    {
                        ((Button)form.Controls["btnCancel"]).PerformClick();
                    }
                });

            Assert.Equal("Update for build 345 successfully done.", lines.Last());
            Assert.DoesNotContain(lines, line => line.Contains("Update_2.1.346.0.exe"));
            Assert.Empty(Process.GetProcessesByName("EfbServerProgram"));
        }
    }
}
