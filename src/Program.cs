/*
 * Gathers diagnostic files and command output into a temporary folder, zips that folder to the
 * desktop, and then deletes the folder. The COLLECT LOGS click handler runs all file and process
 * work in a thread-pool task so the window stays responsive. When the task ends, it shows a
 * success or failure box based on two locals the task sets. Each helper receives the path of
 * activity.txt and writes through Log, so that file records every copy, missing source and command
 * error in the order they happen.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace TelviVo
{
    static class Program
    {
        /// <summary>
        /// Windows Forms expects its UI thread in a single-threaded apartment; Application.Run then
        /// blocks here until the main form closes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// A fixed-size dialog whose controls use absolute pixel positions; the buttons sit at Left 120
    /// with width 150, roughly centred in the 400-wide window.
    /// </summary>
    public class MainForm : Form
    {
        private Button collectLogsButton;
        private Button exitButton;
        private ProgressBar progressBar;

        public MainForm()
        {
            Text = "TelviVo";
            Width = 400;
            Height = 300;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.Black;

            collectLogsButton = new Button
            {
                Text = "COLLECT LOGS",
                Width = 150,
                Height = 60,
                Font = new System.Drawing.Font("Arial", 14, System.Drawing.FontStyle.Bold),
                Top = 30,
                Left = 120,
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.DarkGray
            };

            exitButton = new Button
            {
                Text = "EXIT",
                Width = 150,
                Height = 60,
                Font = new System.Drawing.Font("Arial", 14, System.Drawing.FontStyle.Bold),
                Top = 130,
                Left = 120,
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.DarkGray
            };

            // Hidden until a run starts; CollectLogsAsync switches it to marquee style because no
            // fraction of progress is ever computed.
            progressBar = new ProgressBar
            {
                Width = 300,
                Height = 20,
                Top = 215,
                Left = 50,
                Visible = false
            };

            // An async lambda, so awaiting lets the message loop keep running, and code after the
            // await in CollectLogsAsync resumes on the UI thread, which is why it can touch
            // controls directly.
            collectLogsButton.Click += async (s, e) => await CollectLogsAsync();
            exitButton.Click += (s, e) => Close();

            Controls.Add(collectLogsButton);
            Controls.Add(exitButton);
            Controls.Add(progressBar);
        }

        private async Task CollectLogsAsync()
        {
            // A second run would share the temp folder, so the button stays disabled until this one ends.
            collectLogsButton.Enabled = false;
            progressBar.Visible = true;
            progressBar.Style = ProgressBarStyle.Marquee;
            // Both are written only inside the task and read only after the await completes;
            // archived stays false whenever any step up to and including CreateFromDirectory
            // threw, and error stays null on success.
            bool archived = false;
            string error = null;
            await Task.Run(() =>
            {
                // Everything collected lands in tempDir, which is zipped as a whole, so files left
                // behind by an earlier run whose folder could not be deleted also go into the
                // archive.
                string tempDir = Path.Combine(Path.GetTempPath(), "SelberaLogs");
                string selberaLogs = Path.Combine(tempDir, "selbera_v5_logs");
                string minersLogs = Path.Combine(tempDir, "selbera_v4_logs");
                string zipPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "selbera_app_logs.zip");
                string activityLog = Path.Combine(tempDir, "activity.txt");

                // Each of these sources is optional: CopySingleFile logs a not-found line and the
                // run continues.
                string mysteriumLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mysterium", "logs", "mysterium-node.log");
                string selberaTxt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "log.txt");
                string benchmarkJson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "benchmark.json");
                string cacheJson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "cache.json");
                string configJson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "config.json");
                string selberaDb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "selbera.db");

                // Used only as the working folder for the two GPU utility commands below.
                string selberaFolder = @"C:\Program Files\Selbera";

                // Any exception not handled inside a step ends the remaining steps. It is recorded in
                // activity.txt and shown to the user.
                try
                {
                    // CreateDirectory does nothing if the folder already exists, so a leftover
                    // folder is reused rather than causing an error.
                    Directory.CreateDirectory(tempDir);
                    Directory.CreateDirectory(selberaLogs);
                    Directory.CreateDirectory(minersLogs);

                    // Truncates any activity.txt left from an earlier run; every later line is
                    // appended by Log.
                    File.WriteAllText(activityLog, "Activity logging started...\n");

                    Log(activityLog, "Copying Selbera v5 logs...");
                    // Copies every .txt file under the logs folder, including nested ones, into
                    // one flat folder.
                    CopyLogs(activityLog,
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "logs"),
                        selberaLogs);

                    Log(activityLog, "Copying Selbera v4 logs...");
                    // Keeps one level of sub-folders, unlike the flat copy above.
                    CopyMinersLogs(activityLog,
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "miners"),
                        minersLogs);

                    Log(activityLog, "Running NVIDIA-SMI...");
                    // Standard output is captured into the file. If the tool is not on PATH, cmd
                    // reports the error on the unredirected error stream, so the file is simply
                    // left empty and no exception reaches this method.
                    RunCommand(activityLog, "nvidia-smi -q -x", Path.Combine(tempDir, "nvidia-smi-out.txt"));

                    Log(activityLog, "Running amdgpu-util...");
                    // The utility runs inside selberaFolder, and its output is captured into tempDir,
                    // since an ordinary user may not write to Program Files.
                    RunCommand(activityLog, $"powershell -Command \"Set-Location -Path '{selberaFolder}'; .\\amdgpu-util.exe\"", Path.Combine(tempDir, "amd-gpus.txt"));

                    Log(activityLog, "Running intelgpu-util...");
                    RunCommand(activityLog, $"powershell -Command \"Set-Location -Path '{selberaFolder}'; .\\intelgpu-util.exe\"", Path.Combine(tempDir, "intel-gpus.txt"));

                    Log(activityLog, "Copying Mysterium log...");
                    // Single files are copied to the root of tempDir under their own names; the
                    // six names differ, so none overwrites another.
                    CopySingleFile(activityLog, mysteriumLog, tempDir);

                    Log(activityLog, "Copying Selbera log.txt...");
                    CopySingleFile(activityLog, selberaTxt, tempDir);

                    Log(activityLog, "Copying benchmark.json...");
                    CopySingleFile(activityLog, benchmarkJson, tempDir);

                    Log(activityLog, "Copying cache.json...");
                    CopySingleFile(activityLog, cacheJson, tempDir);

                    Log(activityLog, "Copying config.json...");
                    CopySingleFile(activityLog, configJson, tempDir);

                    Log(activityLog, "Copying selbera.db...");
                    CopySingleFile(activityLog, selberaDb, tempDir);

                    Log(activityLog, "Collecting network data...");
                    // No outputFile is passed, so PowerShell writes the file itself with Out-File.
                    // Doubling single quotes keeps the path valid inside a PowerShell
                    // single-quoted string, e.g. a folder named it's becomes it''s.
                    RunCommand(activityLog, $"powershell -Command \"Get-NetTCPConnection -State Listen | Out-File -Encoding utf8 '{Path.Combine(tempDir, "busy-ports.txt").Replace("'", "''")}'\"");
                    RunCommand(activityLog, $"powershell -Command \"Get-NetIPAddress | Out-File -Encoding utf8 '{Path.Combine(tempDir, "net-addresses.txt").Replace("'", "''")}'\"");

                    Log(activityLog, "Creating archive...");
                    // ZipFile.CreateFromDirectory throws if the target already exists, so the
                    // previous archive is removed first.
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                    // Takes activity.txt as it stands at this moment; the success line logged
                    // below is written after the archive is made.
                    ZipFile.CreateFromDirectory(tempDir, zipPath);
                    archived = true;

                    // Opens an Explorer window with the new archive selected.
                    Process.Start("explorer.exe", $"/select,\"{zipPath}\"");

                    Log(activityLog, "Logs successfully collected and zipped.");
                }
                catch (Exception ex)
                {
                    // Keeps only the message, which the failure box shows once the task has
                    // finished.
                    error = ex.Message;
                    // The folder is missing when creating it failed, and then nothing can be logged.
                    if (Directory.Exists(tempDir)) Log(activityLog, $"Execution error: {ex.Message}");
                }
                finally
                {
                    // activity.txt lives inside tempDir, so it is deleted here too; afterwards its
                    // contents survive only inside the archive, and only if the run reached the
                    // zipping step. A folder that can't be deleted is left for the next run.
                    try
                    {
                        Directory.Delete(tempDir, true);
                    }
                    catch (Exception ex)
                    {
                        // Only the console sees this; archived was already settled before this
                        // block runs.
                        Console.WriteLine($"Could not delete {tempDir}: {ex.Message}");
                    }
                }
            });

            // Back on the UI thread after the await, so the controls can be updated here.
            progressBar.Visible = false;
            collectLogsButton.Enabled = true;
            if (archived)
                MessageBox.Show("The logs have been successfully archived. Please send the archive to Selbera Support.",
                                "Logs successfully collected!", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show($"The logs could not be archived: {error}",
                                "Log collection failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Searches recursively but writes every match into destDir by file name alone, so
        /// same-named files from different sub-folders end up as one file, the one copied last. A
        /// missing source folder is only logged, but a failed copy throws and ends the whole run.
        /// </summary>
        private void CopyLogs(string activityLog, string sourceDir, string destDir)
        {
            if (Directory.Exists(sourceDir))
            {
                foreach (var file in Directory.GetFiles(sourceDir, "*.txt", SearchOption.AllDirectories))
                {
                    string destFile = Path.Combine(destDir, Path.GetFileName(file));
                    File.Copy(file, destFile, true);
                    Log(activityLog, $"Copied: {file} -> {destFile}");
                }
            }
            else Log(activityLog, $"Folder not found: {sourceDir}");
        }

        /// <summary>
        /// Mirrors each immediate sub-folder by name and copies only the .txt files directly inside
        /// it, e.g. miners/a/run.txt goes to minersLogs/a/run.txt. Files at the root of sourceDir
        /// or deeper than one level are skipped, and sub-folders without .txt files still get an
        /// empty copy.
        /// </summary>
        private void CopyMinersLogs(string activityLog, string sourceDir, string destDir)
        {
            if (Directory.Exists(sourceDir))
            {
                foreach (var dir in Directory.GetDirectories(sourceDir))
                {
                    string destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
                    Directory.CreateDirectory(destSubDir);

                    foreach (var file in Directory.GetFiles(dir, "*.txt"))
                    {
                        string destFile = Path.Combine(destSubDir, Path.GetFileName(file));
                        File.Copy(file, destFile, true);
                        Log(activityLog, $"Copied: {file} -> {destFile}");
                    }
                }
            }
            else Log(activityLog, $"Miners folder not found: {sourceDir}");
        }

        /// <summary>
        /// Checks only for existence; a copy that fails throws to the caller's catch.
        /// </summary>
        private void CopySingleFile(string activityLog, string sourceFile, string destDir)
        {
            if (File.Exists(sourceFile))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(sourceFile));
                File.Copy(sourceFile, destFile, true);
                Log(activityLog, $"Copied: {sourceFile} -> {destFile}");
            }
            else Log(activityLog, $"File not found: {sourceFile}");
        }

        /// <summary>
        /// Passes the whole string to cmd /c, so cmd parses it, and redirects standard output only
        /// when outputFile is given. Any exception, including a failure to write the output file,
        /// is logged and swallowed, so one failing command never stops the run.
        /// </summary>
        private void RunCommand(string activityLog, string command, string outputFile = null)
        {
            try
            {
                var startInfo = new ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = outputFile != null,
                    CreateNoWindow = true
                };

                using (var proc = Process.Start(startInfo))
                {
                    if (outputFile != null)
                    {
                        // Reading to the end before WaitForExit keeps the child from blocking on a
                        // full output pipe while this thread waits.
                        string output = proc.StandardOutput.ReadToEnd();
                        File.WriteAllText(outputFile, output);
                        Log(activityLog, $"Executed: {command}, output saved in {outputFile}");
                    }
                    proc.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Log(activityLog, $"Error executing {command}: {ex.Message}");
            }
        }

        /// <summary>
        /// Echoes to the console and appends one line, opening and closing the file each time.
        /// AppendAllText creates a missing file but throws if tempDir is gone, which is why the
        /// error path checks the folder first.
        /// </summary>
        private void Log(string activityLog, string message)
        {
            Console.WriteLine(message);
            File.AppendAllText(activityLog, message + Environment.NewLine);
        }
    }
}
