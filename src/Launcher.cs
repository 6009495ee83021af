/*
 * Starts a local Python web server if none is running, then opens the default browser at it. Main
 * first probes the status endpoint, and if a matching server already answers, it only opens the
 * browser. Otherwise it locates an interpreter and the script, launches the script hidden, and
 * polls the endpoint until it answers or the wait runs out. Exit codes are 0 on success, 1 for a
 * missing interpreter or script or any exception, and 2 on timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TrinityPythonIA
{
    internal static class Launcher
    {
        private const string Url = "http://127.0.0.1:8765/";
        private const string StatusUrl = "http://127.0.0.1:8765/api/status";
        /// <summary>
        /// A status response counts as ready only if its text contains this marker, so another
        /// program answering on the port is not mistaken for the server.
        /// </summary>
        private const string ProductCode = "TRINITY_PYTHON_IA";

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                string appDir = ResolveAppDir();
                // Probing before launching avoids starting a second server when one already
                // answers.
                if (IsServerReady())
                {
                    OpenBrowser();
                    return 0;
                }

                string python = FindPython(appDir);
                if (string.IsNullOrWhiteSpace(python))
                {
                    MessageBox.Show("Python est introuvable. Installez Python 3 ou configurez TRINITY_PYTHON_IA_PYTHON.", "TRINITY PYTHON IA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }

                string script = Path.Combine(appDir, "trinity_python_ia.py");
                if (!File.Exists(script))
                {
                    MessageBox.Show("trinity_python_ia.py est introuvable dans " + appDir, "TRINITY PYTHON IA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }

                var psi = new ProcessStartInfo();
                psi.FileName = python;
                // -B stops Python writing bytecode files; --no-browser leaves opening the browser
                // to this launcher once the server answers.
                psi.Arguments = "-B \"" + script + "\" --window-lifecycle --no-browser";
                psi.WorkingDirectory = appDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                Process proc = Process.Start(psi);
                // 25 polls at 400 ms give the server about 10 seconds to come up.
                for (int i = 0; i < 25; i++)
                {
                    Thread.Sleep(400);
                    if (IsServerReady())
                    {
                        OpenBrowser();
                        return 0;
                    }
                }

                MessageBox.Show("Le serveur TRINITY PYTHON IA ne repond pas sur " + Url, "TRINITY PYTHON IA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Stops the hidden interpreter so it does not keep running after the launcher
                // reports failure.
                if (proc != null && !proc.HasExited) proc.Kill();
                return 2;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "TRINITY PYTHON IA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static string ResolveAppDir()
        {
            // BaseDirectory ends with a separator, so without the trim GetParent would return the
            // same directory instead of its parent.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            if (File.Exists(Path.Combine(baseDir, "trinity_python_ia.py"))) return baseDir;
            DirectoryInfo parent = Directory.GetParent(baseDir);
            if (parent != null && File.Exists(Path.Combine(parent.FullName, "trinity_python_ia.py"))) return parent.FullName;
            // Falls back to the base directory even without the script, so Main reports the script
            // missing there.
            return baseDir;
        }

        private static bool IsServerReady()
        {
            try
            {
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    string json = wc.DownloadString(StatusUrl);
                    // A plain substring test; the JSON is not parsed.
                    return json.Contains(ProductCode);
                }
            }
            catch
            {
                // Refused connections, timeouts and HTTP errors all count as not ready, so the
                // polling loop keeps trying.
                return false;
            }
        }

        /// <summary>
        /// Checks in order: the bundled interpreter, the two environment variables, a local virtual
        /// environment, a runtime under the user profile, then python.exe and py.exe on PATH;
        /// returns null if none exist.
        /// </summary>
        private static string FindPython(string appDir)
        {
            string embedded = Path.Combine(appDir, "python", "python.exe");
            if (File.Exists(embedded)) return embedded;

            string env = Environment.GetEnvironmentVariable("TRINITY_PYTHON_IA_PYTHON");
            // File.Exists returns false for null, so an unset variable falls through to the next
            // source.
            if (File.Exists(env)) return env;

            env = Environment.GetEnvironmentVariable("TRINITY_PYTHON");
            if (File.Exists(env)) return env;

            string[] candidates = new string[]
            {
                Path.Combine(appDir, ".venv", "Scripts", "python.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache\\codex-runtimes\\codex-primary-runtime\\dependencies\\python\\python.exe")
            };

            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate)) return candidate;
            }

            string found = FindOnPath("python.exe");
            if (!string.IsNullOrWhiteSpace(found)) return found;
            return FindOnPath("py.exe");
        }

        private static string FindOnPath(string exe)
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string part in path.Split(Path.PathSeparator))
            {
                try
                {
                    // Path.Combine throws on illegal characters, so a malformed PATH entry is
                    // skipped rather than ending the search.
                    string candidate = Path.Combine(part.Trim(), exe);
                    if (File.Exists(candidate)) return candidate;
                }
                catch
                {
                }
            }
            return null;
        }

        private static void OpenBrowser()
        {
            var psi = new ProcessStartInfo();
            psi.FileName = Url;
            // Starting a URL through the shell opens it in the default browser on Windows; Mono
            // cannot do so on Unix, where xdg-open opens it instead.
            psi.UseShellExecute = true;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                psi.FileName = "xdg-open";
                psi.Arguments = Url;
                psi.UseShellExecute = false;
            }
            Process.Start(psi);
        }
    }
}
