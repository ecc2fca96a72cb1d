/*
 * Runs the built MyApp.exe under mono with a folder of stub executables first on PATH, captures
 * its standard output, and checks the command lines the stubs print. FindRoot walks up from the
 * test output folder to the folder holding stubs/, and every other path is built from that root.
 * Each test starts its own process through Run, which also fails the test on a non-zero exit code.
 * The data-folder tests delete that folder first, so its existence afterwards shows the run
 * created it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace HttpServerRegistraion.Tests
{
    // Runs the built MyApp.exe under mono as a user does, with stubs/ first on PATH, and reads what the stand-ins printed.
    public class Module1Tests
    {
        const string ProgramFilesX86 = @"C:\Program Files (x86)";
        static readonly string Root = FindRoot();
        static readonly string Stubs = Path.Combine(Root, "stubs");
        /// <summary>
        /// The configuration name comes from the parent of the test output folder: for
        /// bin/Debug/net8.0 it is Debug, giving src/MyApp/bin/Debug/net48/MyApp.exe.
        /// </summary>
        static readonly string MyAppExe = Path.Combine(Root, "src", "MyApp", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48", "MyApp.exe");
        static readonly string DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\SellaVan\WorkTimeRecorder\";

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        static string[] Run(string path)
        {
            var start = new ProcessStartInfo("mono", MyAppExe) { RedirectStandardOutput = true };
            // Prepending makes the stubs shadow any real tools, while the rest of PATH stays
            // reachable.
            start.Environment["PATH"] = path + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            // Fixing this variable lets OpensTheFirewall predict the exact program path.
            start.Environment["ProgramFiles(x86)"] = ProgramFilesX86;
            using var process = Process.Start(start);
            // Output is read to the end before WaitForExit, so a full pipe buffer cannot stall the
            // child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void ReservesTheUrlForEveryone()
        {
            string[] lines = Run(Stubs);
            Assert.Contains("netsh.exe http add urlacl url=http://+:43731/ user=Everyone", lines);
            Assert.Contains("netsh.exe http add urlacl url=http://+:43731/ user=Все", lines);
            // Exactly three user= reservations: the two named above plus one more.
            Assert.Equal(3, lines.Count(l => l.StartsWith("netsh.exe http add urlacl url=http://+:43731/ user=")));
            Assert.Contains("httpcfg.exe set urlacl /u http://+:43731/ /a D:(A;;GXGW;;;WD)", lines);
        }

        [Fact]
        public void OpensTheFirewall()
        {
            string[] lines = Run(Stubs);
            string program = ProgramFilesX86 + @"\SellaVan\Work Time Recorder\WorkTimeRecorder.exe";
            Assert.Contains("netsh.exe advfirewall firewall add rule name=WORKTIME RECORDER dir=in action=allow program=" + program + " enable=yes", lines);
            Assert.Contains("netsh.exe firewall set allowedprogram " + program + " WORKTIME RECORDER ENABLE", lines);
            Assert.Contains("netsh.exe advfirewall firewall add rule name=WORKTIME RECORDER protocol=UDP localport=43731 action=allow dir=IN", lines);
            Assert.Contains("netsh.exe firewall add portopening TCP 43731 WORKTIME RECORDER ENABLE", lines);
        }

        [Fact]
        public void CreatesTheDataFolder()
        {
            // Deleting first means only this run can have created the folder.
            if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
            Run(Stubs);
            Assert.True(Directory.Exists(DataFolder));
        }

        [Fact]
        public void LaterStepsRunWithoutNetsh()
        {
            // The temp folder holds only httpcfg.exe, so no netsh stub can be found.
            string onlyHttpcfg = Directory.CreateTempSubdirectory().FullName;
            File.CreateSymbolicLink(Path.Combine(onlyHttpcfg, "httpcfg.exe"), Path.Combine(Stubs, "httpcfg.exe"));
            if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
            string[] lines = Run(onlyHttpcfg);
            // The folder is removed before the assertions, so a failing assertion does not leave
            // it behind.
            Directory.Delete(onlyHttpcfg, true);
            Assert.DoesNotContain(lines, l => l.StartsWith("netsh.exe"));
            Assert.Contains("httpcfg.exe set urlacl /u http://+:43731/ /a D:(A;;GXGW;;;WD)", lines);
            Assert.True(Directory.Exists(DataFolder));
        }
    }
}
