/*
 * Runs the built CallInst program as a child process and checks four things: its exit code, its
 * standard output, the text it appends to a fixed log, and a trace file written by generated shell
 * scripts. Script creates small runnable scripts under apps/, and Trace reads the lines they left.
 * Run clears the trace, notes the log's length, starts the process, then reads back only the log
 * text added after that point. Each test creates its scripts before calling Run, since Run deletes
 * the trace file but not the scripts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CallInst.Tests
{
    // Every run appends to the fixed log, so all runs stay in this one class, which xunit runs
    // one test at a time.
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public class CallInstTests
    {
        /// <summary>
        /// The tests expect relative app names such as apps/one.sh to appear in the log as full
        /// paths under this folder.
        /// </summary>
        static readonly string Bin = AppContext.BaseDirectory;
        static readonly string Apps = Path.Combine(Bin, "apps");
        /// <summary>
        /// This is an absolute path, so every run writes to the same file, and Run isolates each
        /// run's part by byte offset.
        /// </summary>
        static readonly string FixedLog = "/system.sav/logs/callinst.log";

        // Writes a shell script under apps/ with its run bit set; it appends a line to trace.txt
        // in the apps folder and exits with the given code.
        static void Script(string name, int exitCode)
        {
            string path = Path.Combine(Apps, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each script records its own name, its working folder ($PWD) and its arguments joined
            // by spaces ($*). With no arguments the trace line ends in a space, as the expected
            // lines in the first multi-app test show.
            File.WriteAllText(path, "#!/bin/sh\n# script text of " + name + "\n"
                + "echo \"" + name + " $PWD $*\" >> " + Path.Combine(Apps, "trace.txt") + "\nexit " + exitCode + "\n");
            // The bits 111 101 101 give the owner read, write and run, and group and others read
            // and run. Without the run bit the program could not launch the script.
            File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        }

        static string[] Trace()
        {
            string path = Path.Combine(Apps, "trace.txt");
            // An empty array when no script ran lets Assert.Empty confirm that nothing was
            // launched.
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        // Starts the built CallInst; returns its exit code, its standard output (with what the
        // notepad.exe stand-in prints) and what the run added to the fixed log.
        static (int Code, string Output, string Log) Run(params string[] args)
        {
            Directory.CreateDirectory(Apps);
            // Deleting the trace here means Trace reports only the scripts of this run.
            File.Delete(Path.Combine(Apps, "trace.txt"));
            // The offset is taken before the start so that reading from it yields only this run's
            // lines; it is 0 when the log does not exist yet.
            long start = File.Exists(FixedLog) ? new FileInfo(FixedLog).Length : 0;
            var info = new ProcessStartInfo(Path.Combine(Bin, "CallInst")) { RedirectStandardOutput = true };
            foreach (string a in args)
                info.ArgumentList.Add(a);
            using var p = Process.Start(info);
            // Output is read to the end before WaitForExit, so a full pipe buffer cannot stall the
            // child while this process waits.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (!File.Exists(FixedLog))
                return (p.ExitCode, output, "");
            // FileShare.ReadWrite allows the open even if another handle still has the log open
            // for writing.
            using var log = new FileStream(FixedLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            log.Position = start;
            return (p.ExitCode, output, new StreamReader(log).ReadToEnd());
        }

        [Fact]
        public void NoArguments_PrintsUsage()
        {
            var r = Run();
            Assert.Equal(1, r.Code);
            Assert.Contains("\t/app : name and parameter of application", r.Output);
        }

        [Fact]
        public void TwoApps_RunOneAfterAnother_InTheirFolders()
        {
            Script("one.sh", 3);
            Script("sub/two.sh", 5);
            // "a b" goes in as one ArgumentList item and must reach the script as its parameters;
            // the third app uses an absolute path. The trace order shows the apps ran one after
            // another, each in its own folder.
            var r = Run("/app", "apps/one.sh", "a b", "/app", "apps/sub/two.sh", "/app", Path.Combine(Apps, "one.sh"));
            Assert.Equal(0, r.Code);
            Assert.Equal(new[] { "one.sh " + Apps + " a b", "sub/two.sh " + Path.Combine(Apps, "sub") + " ", "one.sh " + Apps + " " }, Trace());
            Assert.Contains("File Check Exist: " + Path.Combine(Apps, "one.sh"), r.Log);
            Assert.Contains("Retrive /app full param: " + Path.Combine(Apps, "sub/two.sh") + " ", r.Log);
            Assert.Contains("Executing App(0): " + Path.Combine(Apps, "one.sh") + " a b", r.Log);
            // The pattern requires a timestamp of two-digit date parts, a time and a tab-colon
            // prefix before the return code line.
            Assert.Matches(@"\n\d\d/\d\d/\d\d \d{1,2}:\d\d:\d\d\t: Return Code: 3\n", r.Log);
            Assert.Contains("Return Code: 5", r.Log);
        }

        [Fact]
        public void BatAndCmdScripts_TextCopiedIntoLog()
        {
            Script("one.sh", 0);
            Script("run.bat", 0);
            Script("run.cmd", 0);
            var r = Run("/app", "apps/run.bat", "/app", "apps/one.sh", "/app", "apps/run.cmd");
            Assert.Equal(3, Trace().Length);
            foreach (string name in new[] { "run.bat", "run.cmd" })
                Assert.Contains("<<<\t" + Path.Combine(Apps, name) + "\t>>>\n\n\n#!/bin/sh\n# script text of " + name, r.Log);
            Assert.Contains("<<<\t End \t>>>", r.Log);
            Assert.DoesNotContain("# script text of one.sh", r.Log);
        }

        [Fact]
        public void MissingApp_TerminatesAndOpensLog()
        {
            Script("one.sh", 0);
            var r = Run("/app", "apps/one.sh", "/app", "apps/nothere.sh");
            Assert.Equal(1, r.Code);
            Assert.Contains("Application " + Path.Combine(Apps, "nothere.sh") + " cannot be found!", r.Output);
            Assert.Contains("File Not Exist: apps/nothere.sh", r.Log);
            Assert.Contains("Terminate !! ", r.Log);
            Assert.Contains("Terminate !! ", r.Output);
            // Nothing ran, not even the existing first app, so every app is checked before any
            // launch.
            Assert.Empty(Trace());
        }

        [Fact]
        public void AppAsLastArgument_Refused()
        {
            var r = Run("/app");
            Assert.Equal(1, r.Code);
            Assert.Contains("no Prameter assign after /app!", r.Log);
        }

        [Fact]
        public void ThirtyThirdApp_Refused()
        {
            Script("one.sh", 0);
            // 33 pairs give 66 arguments, one app more than the limit of 32 named in the message.
            var r = Run(Enumerable.Range(0, 33).SelectMany(n => new[] { "/app", "apps/one.sh" }).ToArray());
            Assert.Equal(1, r.Code);
            Assert.Contains("Exceed Max. App Launch Number = 32", r.Log);
            Assert.Contains("Exceed Max. App Launch Number", r.Output);
            Assert.Empty(Trace());
        }

        [Fact]
        public void ViewLog_OpensLogAfterApps()
        {
            Script("one.sh", 7);
            var r = Run("/app", "apps/one.sh", "/viewlog");
            Assert.Equal(0, r.Code);
            // With /viewlog the log is shown after the apps finish, so the return code line
            // reaches standard output.
            Assert.Contains("Return Code: 7", r.Output);
        }

        [Fact]
        public void SFHide_LoggedAndAppsStillRun()
        {
            Script("one.sh", 0);
            var r = Run("/s", "/f", "VALUE", "/hide", "/app", "apps/one.sh", "p");
            Assert.Equal(0, r.Code);
            Assert.Contains("Get parameter:\u3000/s", r.Log);
            Assert.Contains("Get parameter: /f VALUE", r.Log);
            Assert.Contains("Get parameter:\u3000/hide", r.Log);
            Assert.Equal(new[] { "one.sh " + Apps + " p" }, Trace());
        }

        [Fact]
        public void Log_WritesRunToOwnFileAndOpensIt()
        {
            Script("one.sh", 4);
            string own = Path.Combine(Bin, "own.log");
            File.Delete(own);
            var r = Run("/log", own, "/app", "apps/one.sh", "p", "/viewlog");
            string text = File.ReadAllText(own);
            Assert.Equal(0, r.Code);
            Assert.Contains("Get parameter: /log " + own, text);
            Assert.Contains("Return Code: 4", text);
            // With /log the return code goes only to the chosen file, not to the fixed log.
            Assert.DoesNotContain("Return Code", r.Log);
            Assert.Contains("Get parameter: /log " + own, r.Output);
        }

        [Fact]
        public void H_PrintsGuidanceAndAppsStillRun()
        {
            Script("one.sh", 0);
            var r = Run("/h", "/app", "apps/one.sh", "q");
            Assert.Equal(0, r.Code);
            // /h prints its guidance, yet the exit code of 0 and the trace show the apps still
            // run.
            Assert.Contains("\t/log : assing full path log file name behind it", r.Output);
            Assert.Equal(new[] { "one.sh " + Apps + " q" }, Trace());
        }
    }
}
