/*
 * Runs SelfUpdater.exe under Mono from a fresh temporary folder holding copies of the program, its
 * library, GalleniaSelfUpdate.exe and PidUpdater.exe, then checks its exit code, its log and
 * Updates.ini. Each test calls Run, which seeds Updates.ini, clears old logs, sets the
 * environment, waits for the process and stores the log text in the shared log field. Launches and
 * Count only parse that field, so they must come after a Run. The constructor builds the expected
 * arguments of one round, and Dispose deletes the whole temporary root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SelfUpdater.Tests
{
    /// <summary>
    /// Runs the built SelfUpdater.exe as its users do: with Mono, MONO_IOMAP=all and the two
    /// settings, from a folder of its own that holds a copy of the program, its library and the two
    /// stand-ins.
    /// </summary>
    public class SelfUpdaterTests : IDisposable
    {
        private readonly string     root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string     runFolder;
        private readonly string     updatesFolder;
        private readonly string     clientFolder;
        private readonly string     updateIni;
        private readonly string[]   round;
        private bool                clientFolderSet = true;
        private string              log;

        public SelfUpdaterTests()
        {
            runFolder = Path.Combine(root, "run");
            updatesFolder = Path.Combine(root, "updates");
            clientFolder = Path.Combine(root, "client");
            updateIni = Path.Combine(updatesFolder, "Asset Management Client", "Updates.ini");
            Directory.CreateDirectory(runFolder);
            Directory.CreateDirectory(clientFolder);
            // Copies from the test's output folder, so all four files must be built there or the
            // constructor throws.
            foreach (string file in new[] { "SelfUpdater.exe", "GalleniaUtilsNET.dll", "GalleniaSelfUpdate.exe", "PidUpdater.exe" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(runFolder, file));

            // The arguments of one round's five launches, as SelfUpdater builds and logs them.
            string      ini = "\"" + Path.Combine(updatesFolder, @"Asset Management Client\Updates.ini") + "\"";
            string      paths = ini + " \"" + Path.Combine(clientFolder, "luclient.ini") + "\"";
            // A round is download, PidUpdater, download, PidUpdater, upload; the PidUpdater
            // launches get only the quoted Updates.ini path.
            round = new[] { "r " + paths, ini, "d " + paths, ini, "u " + paths };
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Writes the pending lines, when there are any, to Updates.ini, runs SelfUpdater.exe with a
        /// new log and returns its exit code (-1 shows as 255).
        /// </summary>
        private int Run(params string[] pending)
        {
            // With no lines given, neither the file nor its folder is made, which leaves
            // SelfUpdater to create Updates.ini itself.
            if (pending.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(updateIni));
                File.WriteAllLines(updateIni, pending);
            }
            string              logs = Path.Combine(runFolder, "Logs");

            // LogFile appends, so an old Logs folder is removed to keep the read log to this run
            // alone.
            if (Directory.Exists(logs))
                Directory.Delete(logs, true);

            ProcessStartInfo    start = new ProcessStartInfo("mono", "SelfUpdater.exe") { WorkingDirectory = runFolder, UseShellExecute = false };

            // MONO_IOMAP=all makes Mono accept backslashes and ignore case in paths, so
            // Windows-style paths resolve on Unix.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["VECTOR_UPDATES_FOLDER"] = updatesFolder;
            if (clientFolderSet)
                start.EnvironmentVariables["VECTOR_ASSET_MANAGEMENT_CLIENT_FOLDER"] = clientFolder;
            else
                start.EnvironmentVariables.Remove("VECTOR_ASSET_MANAGEMENT_CLIENT_FOLDER");

            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                log = File.ReadAllText(Path.Combine(logs, "SelfUpdater.exe.log"));
                // Unix keeps only the low 8 bits of an exit status, so a -1 from SelfUpdater
                // arrives as 255.
                return process.ExitCode;
            }
        }

        private string[] Launches()
        {
            // Captures the rest of each line that starts with "Arguments: ", in launch order;
            // SelfUpdater ends its log lines with \r\n.
            return Regex.Matches(log, "Arguments: (.*)\r\n").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        private int Count(string text)
        {
            // Escaping makes the text match literally; the result counts non-overlapping
            // occurrences.
            return Regex.Matches(log, Regex.Escape(text)).Count;
        }

        [Fact]
        public void FirstRunCreatesUpdatesIniAndRunsOneRound()
        {
            Assert.Equal(0, Run());

            Assert.Matches(@"Self Updater Log\r\nVersion \d+\.\d+\.\d+\.\d+\r\nRun Time: \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\r\n", log);
            Assert.Contains("Running directorty  : " + runFolder + "\r\n", log);
            Assert.Contains("Download/Upload app : " + Path.Combine(runFolder, "GalleniaSelfUpdate.exe") + "\r\n", log);
            Assert.Contains("PidUpdater app      : " + Path.Combine(runFolder, "PidUpdater.exe") + "\r\n", log);
            Assert.Contains("LuClient.ini        : " + Path.Combine(clientFolder, "luclient.ini") + "\r\n", log);
            Assert.Contains("Creating updates.ini file for first use.", log);
            Assert.Equal(round, Launches());
            Assert.Equal(new[] { "Downloader", "PidUpdater", "Downloader", "PidUpdater", "Uploader" },
                Regex.Matches(log, @"Launching (\w+) process").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.True(File.Exists(updateIni));
        }

        [Fact]
        public void PendingUpdatesDriveRoundsUntilNoneOrFiveSucceed()
        {
            // Each PidUpdater run removes one line, so the first round takes a and b with code 0;
            // the second round's PidUpdater runs find nothing, and the run ends after that round.
            Assert.Equal(0, Run("a.dll", "b.dll"));
            Assert.Contains("Updates.ini file already exists.", log);
            Assert.Equal(round.Concat(round), Launches());
            Assert.Equal(2, Count("PidUpdater program has successfully updated the system."));
            Assert.Empty(File.ReadAllLines(updateIni));

            // Three rounds bring five successes; the third round's second PidUpdater run still goes.
            Assert.Equal(0, Run("a", "b", "c", "d", "e", "f", "g", "h"));
            Assert.Equal(3, Count("Launching Uploader process."));
            // Three rounds take six lines, a through f, so g and h are left.
            Assert.Equal(new[] { "g", "h" }, File.ReadAllLines(updateIni));
        }

        [Fact]
        public void PidUpdaterAskingToExitEndsTheRunWith5()
        {
            // The first PidUpdater run takes SelfUpdater.exe and returns 5, so only one download
            // and one PidUpdater launch happen and b.dll stays pending.
            Assert.Equal(5, Run("SelfUpdater.exe", "b.dll"));
            Assert.Contains("PidUpdater program has indicated that we should exit.", log);
            Assert.Equal(round.Take(2), Launches());
            Assert.DoesNotContain("Launching Uploader", log);
        }

        [Fact]
        public void FailuresEndTheRunWithMinus1()
        {
            // Without this setting SelfUpdater stops before launching anything, and the NOT FOUND
            // line is the last in its log.
            clientFolderSet = false;
            Assert.Equal(255, Run());
            Assert.EndsWith("LuClient.ini         : NOT FOUND! Exiting...\r\n", log);
            Assert.Empty(Launches());

            clientFolderSet = true;
            File.Delete(Path.Combine(runFolder, "GalleniaSelfUpdate.exe"));
            Assert.Equal(255, Run());
            Assert.Equal(round, Launches());
            // Each of the three launches of the missing GalleniaSelfUpdate.exe logs an exception,
            // yet all five argument lines are still logged.
            Assert.Equal(3, Count("Exception thrown: "));
            Assert.Matches(@"Launching Uploader process\.\r\n.*\r\n.*\r\n.* Exception thrown: .*\r\n$", log);
        }
    }
}
