using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The viewer stand-in registers one name for the whole machine, so only one run at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ARSDDE.Tests
{
    /// <summary>
    /// Runs the built ARSDDE.exe under mono as a user would: standard input closed, in a working
    /// directory of its own below this output folder, with /c naming the viewer stand-in relatively;
    /// its folder is not on PATH.
    /// </summary>
    public class ProgramTests
    {
        static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The name contains spaces, so it reaches the program as several words that the tests
        /// expect it to join back together.
        /// </summary>
        const string Folder = "WELVITIX Kundenoutput ab 01.08.2008";
        const string Arguments = "/S ARCHIV /U hans /P geheim /f " + Folder + " /d 4711 /t 13.05.2024";
        /// <summary>
        /// The first fact that reads Default pays for the run; every later reader gets the same
        /// output and log.
        /// </summary>
        static readonly Lazy<Run> Default = new Lazy<Run>(() => RunWithViewer(Arguments));

        class Run
        {
            public string[] Viewer;  // what the stand-in printed: its start arguments, then each request
            public string Log;       // the debug file

            /// <summary>
            /// Element 0 is the start-argument line, so what remains are the requests in the order
            /// they arrived.
            /// </summary>
            public string[] Commands { get { return Viewer.Skip(1).ToArray(); } }
        }

        static Process Start(string arguments, string workDir)
        {
            // Only the exe path is quoted; the arguments are appended as they are, so values with
            // spaces are split into separate words.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "ARSDDE.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            Process process = Process.Start(start);
            // Closing input at once means the program reads end of input rather than waiting on
            // the test's console.
            process.StandardInput.Close();
            return process;
        }

        static string NewWorkDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets a new name;
            // FullName makes it absolute.
            return Directory.CreateDirectory(Path.Combine(BinDir, "run-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        static Run RunWithViewer(string arguments)
        {
            string dir = NewWorkDir();
            try
            {
                using (Process process = Start("/c ../Viewer.exe " + arguments, dir))
                {
                    // The output ends once ARSDDE and the stand-in it started have both exited.
                    var output = process.StandardOutput.ReadToEndAsync();
                    // Without this cap a hung process would block ReadToEnd forever; Kill then
                    // ends the program.
                    if (!output.Wait(30000))
                    {
                        process.Kill();
                        throw new TimeoutException("ARSDDE or the viewer stand-in did not end within 30 s");
                    }
                    // TrimEnd drops the final newline so Split yields no empty last entry, e.g.
                    // "a\nb\n" gives two lines; the log is read before finally deletes the folder.
                    return new Run
                    {
                        Viewer = output.Result.TrimEnd('\n').Split('\n'),
                        Log = ReadLog(dir),
                    };
                }
            }
            finally
            {
                // Runs on timeouts and failed reads too, and the recursive delete removes the
                // debug file along with the folder.
                Directory.Delete(dir, true);
            }
        }

        static string ReadLog(string dir)
        {
            // Single throws when there is no debug file or more than one, so a run that wrote none
            // fails here.
            return File.ReadAllText(Directory.GetFiles(dir).Single(f => f.Contains("arsdebug_")));
        }

        /// <summary>
        /// Runs ARSDDE where it must stop on a message box: checks that it still waits after 3 s,
        /// answers each box with Return until it ends, expects exit code 0 and returns the debug file.
        /// </summary>
        static string RunAnsweringMessageBoxes(string arguments)
        {
            string dir = NewWorkDir();
            try
            {
                using (Process process = Start(arguments, dir))
                {
                    try
                    {
                        // Still running after 3 s is taken as the sign that a message box is open.
                        Assert.False(process.WaitForExit(3000), "ARSDDE ended without waiting on a message box");
                        // At most 20 rounds of a 500 ms wait plus one Return press, stopping as
                        // soon as the process exits.
                        for (int i = 0; i < 20 && !process.WaitForExit(500); i++)
                        {
                            Process.Start("xdotool", "key Return").WaitForExit(5000);
                        }
                        Assert.True(process.HasExited, "the message box was not dismissed");
                        // Reported errors must still end with exit code 0.
                        Assert.Equal(0, process.ExitCode);
                        return ReadLog(dir);
                    }
                    finally
                    {
                        // Kills a process left running after a failed assertion so the outer
                        // finally can delete its folder.
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void StartsViewerWithLanguageAndSystemButNoCredentials()
        {
            string viewerArguments = Default.Value.Viewer[0];

            // Mono's argument split turns the setting's \\locale\deu into \localedeu.
            Assert.Matches(@"^/1 \\+locale\\*deu /S ARCHIV /I /B /V /T EDOKA COLD-Dokumentanzeige /Z /Q /Y /O 1 /X$", viewerArguments);
            // The credentials must not appear in the start arguments; the LOGON request carries
            // them instead.
            Assert.DoesNotContain("hans", viewerArguments);
            Assert.DoesNotContain("geheim", viewerArguments);
        }

        [Fact]
        public void LogsOnThenOpensFolderGivenInSeveralWords()
        {
            string[] commands = Default.Value.Commands;

            Assert.Equal("LOGON /S ARCHIV /U hans /P geheim", commands[0]);
            Assert.Equal("OPEN_FOLDER /F " + Folder + " /S /C /R /D", commands[1]);

            // Given last, the folder still ends at the end of the command line.
            Run folderLast = RunWithViewer("/S ARCHIV /U hans /P geheim /d 4711 /t 13.05.2024 /f " + Folder);
            // This makes a second full run, separate from Default.
            Assert.Equal("OPEN_FOLDER /F " + Folder + " /S /C /R /D", folderLast.Commands[1]);
        }

        [Fact]
        public void GivesUpAfterThreeFailedLogonsWithoutOpeningTheFolder()
        {
            // "true" starts and ends at once, so no viewer answers.
            string[] log = RunAnsweringMessageBoxes("/c true " + Arguments).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            // "true" ends at once, so no viewer serves a request; three LOGON lines and no
            // OPEN_FOLDER mean the program tried logon three times and then stopped.
            Assert.Equal(3, log.Count(l => l.StartsWith("LOGON ")));
            Assert.DoesNotContain(log, l => l.StartsWith("OPEN_FOLDER "));
        }

        /// <summary>
        /// Each row gives the folder, any extra switches, and then the SET_FIELD_DATA requests in
        /// order; the trailing spaces are part of the expected text.
        /// </summary>
        [Theory]
        [InlineData("WELVITIX Kundenoutput AGI-OMS für EDOKA User", "",
            "SET_FIELD_DATA /F Dokument-Id /1 4711",
            "SET_FIELD_DATA /F Erstellung od. Valuta Datum /1 13.05.24 /2 13.05.24 ",
            "SET_FIELD_DATA /F Erstellung od. Valuta Datum /1 13.05.24 /2 13.05.24 ")]
        [InlineData(Folder, "",
            "SET_FIELD_DATA /F Dokumenten-Id /1 4711",
            "SET_FIELD_DATA /F Erstellung od. Valuta Datum /1 13.05.24 /2 13.05.24 ")]
        [InlineData("WELVITIX ZV-Scanning Belege (erweiterte Suche)", "/g Gutschrift /a 998877",
            "SET_FIELD_DATA /F Dokumenttyp /1 Gutschrift",
            "SET_FIELD_DATA /F Auftrag-Nr. /1 998877",
            "SET_FIELD_DATA /F Paginator /1 4711",
            "SET_FIELD_DATA /F Valuta od. Archiv Datum /1  /2 ")]
        [InlineData("Anderer Ordner", "",
            "SET_FIELD_DATA /F Dokument-Id /1 4711")]
        public void FillsTheFieldsOfTheFolder(string folder, string extra, params string[] expected)
        {
            Run run = RunWithViewer("/S ARCHIV /U hans /P geheim /f " + folder + " " + extra + " /d 4711 /t 13.05.2024");

            // Assert.Equal on sequences checks both the order and the count of the requests.
            Assert.Equal(expected, run.Commands.Where(c => c.StartsWith("SET_FIELD_DATA")));
        }

        [Fact]
        public void SearchesAndShowsFirstHitLast()
        {
            string[] commands = Default.Value.Commands;
            // Two requests lead (LOGON, OPEN_FOLDER) and two trail, so with 5 requests there is 5
            // - 4 = 1 field request.
            int fields = commands.Length - 4;

            Assert.True(fields > 0);
            Assert.All(commands.Skip(2).Take(fields), c => Assert.StartsWith("SET_FIELD_DATA ", c));
            Assert.Equal(new[] { "SEARCH_FOLDER", "OPEN_DOC /N 0" }, commands.Skip(2 + fields));
        }

        [Fact]
        public void DebugLogHoldsArgumentsAndCommandsWithPasswordMasked()
        {
            Run run = Default.Value;
            string[] log = run.Log.Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            // Each space-separated word of the command line must be a whole log line, the password
            // word as eight asterisks; the folder name is checked word by word.
            foreach (string argument in ("/c ../Viewer.exe " + Arguments).Split(' '))
            {
                Assert.Contains(argument == "geheim" ? "********" : argument, log);
            }
            foreach (string command in run.Commands)
            {
                Assert.Contains(command.Replace("geheim", "********"), log);
            }
            // Checks the whole text, so the password cannot show up inside any line.
            Assert.DoesNotContain("geheim", run.Log);
        }

        [Fact]
        public void ReportsMissingViewerInMessageBoxAndEndsNormally()
        {
            // The asserts inside RunAnsweringMessageBoxes are the whole check: a box appears, is
            // dismissed, and the exit code is 0.
            RunAnsweringMessageBoxes("/c fehlt/Fehlt.exe " + Arguments);
        }

        [Fact]
        public void StopsBeforeStartingTheViewerWhenTheLastSwitchLacksItsValue()
        {
            // /d comes last with no value, and no LOGON in the log shows the program stopped
            // before talking to a viewer.
            string log = RunAnsweringMessageBoxes("/c ../Viewer.exe /S ARCHIV /U hans /P geheim /f " + Folder + " /t 13.05.2024 /d");

            Assert.DoesNotContain("LOGON ", log);
        }
    }
}
