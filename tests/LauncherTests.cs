/*
 * Runs the built launcher end to end and checks what it leaves behind. Each test gets a fresh temp
 * directory and sometimes a python3 process already serving the shared port. The launcher runs
 * with a BROWSER script that appends every URL it is asked to open to a file. Tests check the exit
 * code, that file and the status endpoint. Dispose kills everything and waits until the port stops
 * answering, so the next test starts with the port free.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace TrinityPythonIA.Tests
{
    // Runs the built TrinityPythonIA.exe under mono as a user would. All tests share port 8765,
    // and xunit runs the tests of one class one after another.
    public class LauncherTests : IDisposable
    {
        private const string Url = "http://127.0.0.1:8765/";
        /// <summary>
        /// Four levels up from the test binaries' folder, then into the launcher's Debug build
        /// output.
        /// </summary>
        private static readonly string ExeDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48"));
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private Process server;
        private int group;

        private string Opened => Path.Combine(dir, "opened.txt");

        private string Script(string name, string body)
        {
            string path = Path.Combine(dir, name);
            // The shebang line and the user-execute bit let these files be executed directly as
            // BROWSER or as the interpreter.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        private static string Python3()
        {
            // Returns the first python3 found in PATH order and throws if there is none, so a test
            // fails early instead of running without an interpreter.
            foreach (string part in Environment.GetEnvironmentVariable("PATH").Split(':'))
                if (File.Exists(Path.Combine(part, "python3"))) return Path.Combine(part, "python3");
            throw new InvalidOperationException("python3 is not on PATH");
        }

        private static string Status()
        {
            // Any failure, such as a refused connection or a non-success status, yields null, so
            // null means nothing usable is answering on the port.
            try { using (var http = new HttpClient()) return http.GetStringAsync(Url + "api/status").Result; }
            catch { return null; }
        }

        private static bool WaitFor(Func<bool> done, int seconds = 10)
        {
            // Polls every 100 ms at most seconds*10 times, then checks once more. For example, 5
            // seconds allows up to 50 sleeps.
            for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        private void StartServer(params string[] args)
        {
            var psi = new ProcessStartInfo(Python3()) { WorkingDirectory = dir, RedirectStandardError = true };
            foreach (string arg in args) psi.ArgumentList.Add(arg);
            server = Process.Start(psi);
            Assert.True(WaitFor(() => Status() != null));
        }

        // Starts the launcher in a process group of its own, so that the server it starts can be
        // ended with it; dismisses its message box when one is expected.
        private int Launch(string python, bool messageBox = false)
        {
            var psi = new ProcessStartInfo("setsid", "mono \"" + Path.Combine(ExeDir, "TrinityPythonIA.exe") + "\"");
            psi.Environment["BROWSER"] = Script("browser.sh", "echo \"$1\" >> \"" + Opened + "\"");
            // TRINITY_PYTHON is removed, so an inherited value cannot choose the interpreter; a
            // null python simulates having none at all.
            psi.Environment.Remove("TRINITY_PYTHON");
            if (python == null) psi.Environment.Remove("TRINITY_PYTHON_IA_PYTHON");
            else psi.Environment["TRINITY_PYTHON_IA_PYTHON"] = python;
            using (Process launcher = Process.Start(psi))
            {
                // Kept so that Dispose can signal the whole process group by this id.
                group = launcher.Id;
                if (messageBox)
                    Process.Start("xdotool", "search --sync --name \"TRINITY PYTHON IA\" windowfocus --sync key Return").WaitForExit(30000);
                Assert.True(launcher.WaitForExit(60000));
                return launcher.ExitCode;
            }
        }

        public void Dispose()
        {
            // The negative id makes kill signal every process in that group, including any server
            // the launcher started.
            if (group != 0) Process.Start("kill", "-- -" + group).WaitForExit();
            if (server != null) server.Kill();
            WaitFor(() => Status() == null);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void StartsServerAndOpensBrowser()
        {
            Assert.Equal(0, Launch(Python3()));
            Assert.True(WaitFor(() => File.Exists(Opened), 5));
            // Trim drops the newline that echo appends.
            Assert.Equal(Url, File.ReadAllText(Opened).Trim());
            Assert.Contains("TRINITY_PYTHON_IA", Status());
        }

        [Fact]
        public void OpensBrowserWithoutSecondServerWhenAlreadyRunning()
        {
            StartServer(Path.Combine(ExeDir, "trinity_python_ia.py"));
            string started = Path.Combine(dir, "started.txt");
            // This fake interpreter only creates a marker file, so the marker's absence proves the
            // launcher started no second server.
            Assert.Equal(0, Launch(Script("python.sh", "touch \"" + started + "\"")));
            Assert.True(WaitFor(() => File.Exists(Opened), 5));
            Assert.Equal(Url, File.ReadAllText(Opened).Trim());
            Assert.False(File.Exists(started));
        }

        [Fact]
        public void OtherServiceOnPortIsNotTakenForServer()
        {
            Directory.CreateDirectory(Path.Combine(dir, "api"));
            // http.server serves this file as api/status with a product value that is not the
            // launcher's own.
            File.WriteAllText(Path.Combine(dir, "api", "status"), "{\"product\": \"OTHER\"}");
            StartServer("-m", "http.server", "8765", "--bind", "127.0.0.1");
            Assert.Equal(2, Launch(Python3(), messageBox: true));
            // Gives a late browser call time to appear before asserting that it never happened.
            Thread.Sleep(1000);
            Assert.False(File.Exists(Opened));
        }

        [Fact]
        public void ReportsMissingPython()
        {
            Assert.Equal(1, Launch(null, messageBox: true));
            // A null status shows that no server was started.
            Assert.Null(Status());
            Assert.False(File.Exists(Opened));
        }
    }
}
