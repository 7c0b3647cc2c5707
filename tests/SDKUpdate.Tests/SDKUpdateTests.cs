/*
 * Tests run the built SDKUpdate program as a separate process against a throwaway workspace in the
 * temp folder. The workspace holds a solution file, a nested project and an unrelated text file,
 * all with the same starting text. Each test instance gets its own workspace from the constructor,
 * and Dispose deletes it. Run starts the program through script so that it has a terminal, and
 * Type waits for a prompt in the collected output before writing a key. Each test then compares
 * file contents and BACKUP_ copies with expectations derived from the starting text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace SDK_WorkspaceUpdater.Tests
{
    public class SDKUpdateTests : IDisposable
    {
        const string Original = "Project Colibri (ARMV4I)\nColibri600\nSDK2wince7\nLanbemex800\n";
        /// <summary>
        /// The Guid in "N" form gives every test instance its own folder, so tests running in
        /// parallel never share files.
        /// </summary>
        readonly string workspace = Path.Combine(Path.GetTempPath(), "sdkupdate-" + Guid.NewGuid().ToString("N"));
        readonly string sln, vcproj, other;

        public SDKUpdateTests()
        {
            Directory.CreateDirectory(Path.Combine(workspace, "App"));
            sln = Path.Combine(workspace, "Workspace.sln");
            vcproj = Path.Combine(workspace, "App", "App.vcproj");
            other = Path.Combine(workspace, "App", "notes.txt");
            // All three files start identical, so any later difference shows which ones the
            // program touched.
            foreach (string f in new[] { sln, vcproj, other })
                File.WriteAllText(f, Original);
        }

        public void Dispose() => Directory.Delete(workspace, true);

        /// <summary>
        /// For example, App/App.vcproj maps to App/BACKUP_App.vcproj, the name the assertions
        /// expect the program to use for its copy.
        /// </summary>
        static string Backup(string path) => Path.Combine(Path.GetDirectoryName(path), "BACKUP_" + Path.GetFileName(path));

        // Runs the built program in a pseudo-terminal, typing the menu key at the menu and any key at the exit prompt.
        static string Run(string args, char? menuKey = null)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "SDKUpdate.dll");
            // With script's -q, -e and -c options, the command runs quietly and its exit status is
            // passed on, and /dev/null discards the session log; the single quotes keep paths with
            // spaces whole.
            var start = new ProcessStartInfo("script", $"-qec \"dotnet '{dll}' {args}\" /dev/null")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using var process = Process.Start(start);
            var output = new StringBuilder();
            // The handler runs on another thread, so every read of output takes the same lock; the
            // null Data at end of stream adds an empty line.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            if (menuKey != null)
            {
                // The menu key is sent only once the last menu line has appeared, and the exit key
                // only after the exit prompt.
                Type(process, output, "5) Update all SDK names", menuKey.Value);
                Type(process, output, "Press any key to exit.", 'x');
            }
            bool exited = process.WaitForExit(30000);
            // After a timed wait succeeds, the untimed WaitForExit also waits for the asynchronous
            // output to be fully read, so nothing is missed.
            if (exited) process.WaitForExit();
            else process.Kill(true);
            lock (output)
            {
                Assert.True(exited, "the program did not end:\n" + output);
                return output.ToString();
            }
        }

        static void Type(Process process, StringBuilder output, string prompt, char key)
        {
            // The loop polls every 50 ms; after 30 seconds the assert throws and fails the test
            // with the output seen so far.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                lock (output)
                    if (output.ToString().Contains(prompt)) break;
                Assert.True(DateTime.UtcNow < deadline, "no \"" + prompt + "\" in:\n" + output);
                Thread.Sleep(50);
            }
            process.StandardInput.Write(key);
            process.StandardInput.Flush();
        }

        [Fact]
        public void NoArgumentPrintsUsageAndEndsWithoutAKey()
        {
            string output = Run("");
            // No menu key is typed here, so Run only passes if the program ends without waiting
            // for one.
            Assert.Contains("Usage: SKDUpdate.exe <Path to a project direcotry>.", output);
            Assert.DoesNotContain("Which SDK", output);
        }

        [Fact]
        public void MenuOneRenamesCE5InSolutionAndNestedProjectWithBackups()
        {
            // A project in a Windows code page keeps its bytes apart from the renamed SDK.
            string ansi = "<?xml version=\"1.0\" encoding=\"Windows-1252\"?>\nK\u00e4se\n";
            // In Latin-1, ä is the single byte 0xE4, which is not valid UTF-8, so the byte
            // comparisons show whether the encoding survives.
            File.WriteAllBytes(vcproj, Encoding.Latin1.GetBytes(ansi + Original));
            Run($"'{workspace}'", '1');
            // Only "Colibri (" on the first line matches; "Colibri600" has no " (" and stays as it
            // is.
            string updated = Original.Replace("Colibri (", "Lanbemex_CE500 (");
            Assert.Equal(updated, File.ReadAllText(sln));
            Assert.Equal(Original, File.ReadAllText(Backup(sln)));
            Assert.Equal(Encoding.Latin1.GetBytes(ansi + updated), File.ReadAllBytes(vcproj));
            Assert.Equal(Encoding.Latin1.GetBytes(ansi + Original), File.ReadAllBytes(Backup(vcproj)));
            Assert.Equal(Original, File.ReadAllText(other));
            Assert.False(File.Exists(Backup(other)));
        }

        [Fact]
        public void MenuFiveRenamesAllSDKsInOnePassWithOneBackup()
        {
            string output = Run($"'{workspace}'", '5');
            Assert.Equal("Project Lanbemex_CE500 (ARMV4I)\nLanbemex_CE600\nLanbemex_CE700\nLanbemex_CE800\n", File.ReadAllText(sln));
            Assert.Equal(Original, File.ReadAllText(Backup(sln)));
            // Without a search option, GetFiles looks only in the top folder, so this counts the
            // solution's backup alone.
            Assert.Single(Directory.GetFiles(workspace, "BACKUP_*"));
            Assert.DoesNotContain("Skipping", output);
        }

        [Fact]
        public void FolderWithoutSolutionIsRefused()
        {
            string app = Path.Combine(workspace, "App");
            string output = Run($"'{app}'", '1');
            Assert.Contains("Not a valid project directory", output);
            Assert.Equal(Original, File.ReadAllText(vcproj));
            Assert.False(File.Exists(Backup(vcproj)));
            // A folder that does not exist gets the same refusal.
            Assert.Contains("Not a valid project directory", Run($"'{Path.Combine(workspace, "missing")}'", '1'));
        }

        [Fact]
        public void NonDigitKeyIsRefusedAndNothingChanges()
        {
            string output = Run($"'{workspace}'", 'a');
            Assert.Contains("Error: Selection not valid", output);
            Assert.Equal(Original, File.ReadAllText(sln));
            Assert.Equal(Original, File.ReadAllText(vcproj));
            // AllDirectories also searches App, so a nested backup would show up too.
            Assert.Empty(Directory.GetFiles(workspace, "BACKUP_*", SearchOption.AllDirectories));
        }

        [Fact]
        public void BackupFilesAndFilesWithABackupAreSkipped()
        {
            string backupFolder = Path.Combine(workspace, "BACKUP_old");
            Directory.CreateDirectory(backupFolder);
            string oldProject = Path.Combine(backupFolder, "Old.vcproj");
            File.WriteAllText(oldProject, Original);

            string first = Run($"'{workspace}'", '1');
            // The file is skipped because its folder name starts with BACKUP_.
            Assert.Contains("Skipping file " + oldProject + ", looks like a backup file.", first);
            Assert.Equal(Original, File.ReadAllText(oldProject));

            string afterFirst = File.ReadAllText(sln);
            string second = Run($"'{workspace}'", '2');
            // The second run skips the solution because its backup already exists, and it leaves
            // that backup holding the original text.
            Assert.Contains("Skipping " + sln + ":", second);
            Assert.Equal(afterFirst, File.ReadAllText(sln));
            Assert.Equal(Original, File.ReadAllText(Backup(sln)));
        }
    }
}
