/*
 * These xUnit tests drive MainForm and check its log collection. The constructor wipes and
 * recreates a fake home folder before each test, and each test lays out files under
 * .config/Selbera and .mysterium. Each test then runs the form in a real message loop, where a
 * timer clicks the buttons and closes the result dialog, and finally inspects the zip on the
 * Desktop. CollectLogs swaps PATH and the working folder only for that run and puts them back
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TelviVo.Tests
{
    public class MainFormTests
    {
        private const string Home = "/tmp/telvivo-tests";
        /// <summary>
        /// Resolves to a stubs folder four levels above the test build output.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        private static readonly string Selbera = Path.Combine(Home, ".config", "Selbera");
        private static readonly string ZipPath = Path.Combine(Home, "Desktop", "selbera_app_logs.zip");

        public MainFormTests()
        {
            // tests.runsettings points the test host's home here; never wipe any other folder.
            Assert.Equal(Home, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            // Deletes recursively, so no file from an earlier test can leak into the zip.
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
            // Makes sure the temp folder exists before the form stages files there.
            Directory.CreateDirectory(Path.GetTempPath());
        }

        [Fact]
        public void StartShowsBothButtonsAndExitClosesTheWindow()
        {
            using (var form = new MainForm())
            {
                form.Show();
                // Checks that there are exactly two buttons, in this order.
                Assert.Equal(new[] { "COLLECT LOGS", "EXIT" }, form.Controls.OfType<Button>().Select(b => b.Text));

                Button(form, "EXIT").PerformClick();

                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void CollectLogsZipsFilesAndCommandOutputsOntoTheDesktop()
        {
            // From the expected entries, the .txt files under logs go into selbera_v5_logs without
            // their subfolder, and skipped.log is left out.
            Write(Path.Combine(Selbera, "logs", "a.txt"));
            Write(Path.Combine(Selbera, "logs", "sub", "b.txt"));
            Write(Path.Combine(Selbera, "logs", "skipped.log"));
            // Only m1/m.txt should reach selbera_v4_logs: top.txt and the deeper d.txt are
            // expected to be left out.
            Write(Path.Combine(Selbera, "miners", "top.txt"));
            Write(Path.Combine(Selbera, "miners", "m1", "m.txt"));
            Write(Path.Combine(Selbera, "miners", "m1", "deep", "d.txt"));
            Write(Path.Combine(Selbera, "log.txt"));
            Write(Path.Combine(Selbera, "config.json"));
            Write(Path.Combine(Home, ".mysterium", "logs", "mysterium-node.log"));
            // A plain text file sits at the zip path, so OpenRead below only succeeds if the form
            // replaced it.
            Write(ZipPath);

            // Putting the stubs folder first in PATH, and making it the working folder, lets the
            // form's commands run from there.
            Assert.Equal("Logs successfully collected!", CollectLogs(Stubs + ":" + Environment.GetEnvironmentVariable("PATH"), Stubs));

            using (var zip = ZipFile.OpenRead(ZipPath))
            {
                // The names are sorted ordinally, so the check does not depend on the order of
                // entries in the archive.
                Assert.Equal(new[]
                {
                    "activity.txt", "amd-gpus.txt", "busy-ports.txt", "config.json", "intel-gpus.txt", "log.txt",
                    "mysterium-node.log", "net-addresses.txt", "nvidia-smi-out.txt", "selbera_v4_logs/m1/m.txt",
                    "selbera_v5_logs/a.txt", "selbera_v5_logs/b.txt"
                }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.NotEqual(0, zip.GetEntry("nvidia-smi-out.txt").Length);
                // benchmark.json is never written, so its absence should be noted in activity.txt.
                Assert.Contains("File not found: " + Path.Combine(Selbera, "benchmark.json"), Read(zip, "activity.txt"));
                Assert.Equal("No AMD GPU found.\n", Read(zip, "amd-gpus.txt"));
            }
            // An ordinary user may not write to Program Files.
            Assert.Empty(Directory.GetFiles(Path.Combine(Stubs, @"C:\Program Files\Selbera"), "*.txt"));
            // The staging folder in temp must be removed once the zip exists.
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "SelberaLogs")));
        }

        [Fact]
        public void CollectLogsStillZipsWhenCommandsCannotStart()
        {
            // With only system folders on PATH and the home as the working folder, the stub
            // commands are not found.
            CollectLogs("/usr/bin:/bin", Home);

            using (var zip = ZipFile.OpenRead(ZipPath))
                Assert.Contains("Error executing", Read(zip, "activity.txt"));
        }

        [Fact]
        public void CollectLogsReportsAFailedRun()
        {
            // The form should fail to read this file while the handle below holds it locked.
            Write(Path.Combine(Selbera, "config.json"));

            // A running program holds the file open.
            using (File.Open(Path.Combine(Selbera, "config.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Equal("Log collection failed", CollectLogs(Stubs + ":" + Environment.GetEnvironmentVariable("PATH"), Stubs));

            // A failed run must leave no partial zip.
            Assert.False(File.Exists(ZipPath));
        }

        private static void Write(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing the path as content makes each file non-empty and distinct.
            File.WriteAllText(path, path);
        }

        private static string Read(ZipArchive zip, string name)
        {
            // GetEntry returns null for a missing entry, so a missing entry makes the test throw.
            using (var reader = new StreamReader(zip.GetEntry(name).Open()))
                return reader.ReadToEnd();
        }

        private static Button Button(Form form, string text)
        {
            // Single throws unless exactly one button has this text.
            return form.Controls.OfType<Button>().Single(b => b.Text == text);
        }

        /// <summary>
        /// Runs the form as Main does, clicks COLLECT LOGS, closes the closing message box and then the form,
        /// and returns the message box's title. Mono looks for a program in the working folder before PATH.
        /// </summary>
        private static string CollectLogs(string path, string directory)
        {
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            string oldDirectory = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.CurrentDirectory = directory;
            try
            {
                var form = new MainForm();
                var clock = Stopwatch.StartNew();
                bool clicked = false, enabledWhileCollecting = true;
                string message = null;
                // A Windows Forms timer ticks on the UI thread, so it can click and close forms
                // inside Application.Run.
                var timer = new Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    if (!clicked)
                    {
                        clicked = true;
                        Button(form, "COLLECT LOGS").PerformClick();
                        // Read straight after the click, while collection is still running.
                        enabledWhileCollecting = Button(form, "COLLECT LOGS").Enabled;
                        return;
                    }
                    // The list is a copy, because closing a form changes OpenForms.
                    foreach (var open in Application.OpenForms.Cast<Form>().ToList())
                        if (open != form) { message = open.Text; open.Close(); return; }
                    // The 60-second limit ends the loop if no dialog ever appears; message then
                    // stays null.
                    if (message != null || clock.ElapsedMilliseconds > 60000) form.Close();
                };
                timer.Start();
                Application.Run(form);
                timer.Dispose();
                // A second run would share the temp folder.
                Assert.False(enabledWhileCollecting);
                return message;
            }
            finally
            {
                // Restored in finally, so a failed assertion does not leave other tests with this
                // PATH and folder.
                Environment.SetEnvironmentVariable("PATH", oldPath);
                Environment.CurrentDirectory = oldDirectory;
            }
        }
    }
}
