using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Net.Sockets;

namespace ZenbeDex
{
    internal static class Program
    {
        /// <summary>
        /// Called at the very start of Main, before any window exists, so the shell groups this
        /// process under the given ID.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

        [STAThread]
        private static void Main()
        {
            // Wrapped so that a failure of the native call does not stop startup.
            try
            {
                // Set a unique AppUserModelID for Windows taskbar grouping
                SetCurrentProcessExplicitAppUserModelID("RendaTia.POS.DesktopApp.v2");
            }
            catch { }

            // Drops one trailing separator, so "C:\App\" becomes "C:\App" before it is combined
            // into paths and used as a working directory.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (baseDir.EndsWith("\\") || baseDir.EndsWith("/"))
                baseDir = baseDir.Substring(0, baseDir.Length - 1);

            // 1. Ensure the RendaTia background PHP server is running on 127.0.0.1:8000
            EnsureServerRunning(baseDir);

            // 2. Launch the desktop client as a standalone app window
            LaunchDesktopWindow("http://localhost:8000/login", baseDir);
        }

        /// <summary>
        /// Returns true only if a TCP connect completes within 400 ms; a timeout, a refusal or any
        /// exception gives false.
        /// </summary>
        private static bool IsPortOpen(string host, int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var res = client.BeginConnect(host, port, null, null);
                    // The wait handle is signalled when the attempt finishes, whether it succeeded
                    // or failed; EndConnect then throws on a refused connection, and the catch
                    // turns that into false.
                    var success = res.AsyncWaitHandle.WaitOne(400);
                    if (success)
                    {
                        client.EndConnect(res);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static void EnsureServerRunning(string baseDir)
        {
            // Any listener on port 8000 is taken as the server already running, whatever process
            // owns it.
            if (IsPortOpen("127.0.0.1", 8000))
                return;

            // Pathway to PHP runtime
            string phpPath = "php";
            string[] potentialPaths = new string[]
            {
                Path.Combine(baseDir, "php", "php.exe"),
                Path.Combine(baseDir, "tools", "php", "php.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "php", "php.exe"),
                "C:\\php\\php.exe",
                "C:\\xampp\\php\\php.exe",
                "C:\\Users\\operator\\AppData\\Local\\php\\php.exe"
            };

            // The first existing path wins, so copies bundled under the base directory take
            // precedence over system-wide installs.
            foreach (var p in potentialPaths)
            {
                if (File.Exists(p))
                {
                    phpPath = p;
                    break;
                }
            }

            string publicDir = Path.Combine(baseDir, "public");
            string routerScript = Path.Combine(publicDir, "index.php");

            try
            {
                // Runs PHP's built-in web server bound to loopback, serving the public folder with
                // index.php as the router script; the quotes let both paths contain spaces.
                var psi = new ProcessStartInfo
                {
                    FileName = phpPath,
                    Arguments = string.Format("-S 127.0.0.1:8000 -t \"{0}\" \"{1}\"", publicDir, routerScript),
                    WorkingDirectory = baseDir,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // No handle is kept, so the server outlives this launcher; a start failure, such
                // as "php" not being found, goes to the catch below.
                Process.Start(psi);
            }
            catch (Exception)
            {
                // Fallback if PHP native runtime could not be invoked
                string vbsPath = Path.Combine(baseDir, "OpenRendaTia.vbs");
                // The script fallback runs only when PHP could not be started at all, not when it
                // starts and then exits.
                if (File.Exists(vbsPath))
                {
                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = "wscript.exe",
                            Arguments = string.Format("\"{0}\"", vbsPath),
                            WorkingDirectory = baseDir,
                            CreateNoWindow = true,
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        Process.Start(psi);
                    }
                    catch { }
                }
            }

            // Wait up to 3 seconds (15 iterations of 200ms) for background server to spin up
            for (int i = 0; i < 15; i++)
            {
                // Polls up to 15 times, leaving early once the port answers. Each probe can add
                // 400 ms, so the worst case is about 15 × 600 ms = 9 seconds. If the port never
                // opens, startup continues and the browser opens anyway.
                System.Threading.Thread.Sleep(200);
                if (IsPortOpen("127.0.0.1", 8000))
                    break;
            }
        }

        private static void LaunchDesktopWindow(string url, string baseDir)
        {
            // A dedicated profile keeps this window's cookies and session apart from the user's
            // normal browser profile; if creating the folder fails, the path is still passed on.
            string appProfilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RendaTiaPOS", "AppProfile");
            try
            {
                if (!Directory.Exists(appProfilePath))
                    Directory.CreateDirectory(appProfilePath);
            }
            catch { }

            // Try to find Microsoft Edge or Google Chrome to launch in a frameless standalone app window
            string[] browsers = new string[]
            {
                "C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe",
                "C:\\Program Files\\Microsoft\\Edge\\Application\\msedge.exe",
                "C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe",
                "C:\\Program Files (x86)\\Google\\Chrome\\Application\\chrome.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google\\Chrome\\Application\\chrome.exe")
            };

            string browserExe = null;
            // Candidates are tried in order, so Edge is preferred over Chrome, and machine-wide
            // installs over per-user ones.
            foreach (var b in browsers)
            {
                if (File.Exists(b))
                {
                    browserExe = b;
                    break;
                }
            }

            // --app opens the URL in a window without tabs or an address bar; --user-data-dir
            // points at the profile above.
            if (browserExe != null)
            {
                // Frameless native chrome window flags: kiosk-less app mode, minimal adornments
                string windowArgs = string.Format("--app=\"{0}\" --user-data-dir=\"{1}\" --window-size=1400,900 --disable-features=TranslateUI --app-id=RendaTiaPOS", 
                    url, appProfilePath);

                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = browserExe,
                        Arguments = windowArgs,
                        WorkingDirectory = baseDir,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    // Returning here skips the default-browser fallback, which runs only when no
                    // browser was found or starting it threw.
                    return;
                }
                catch { }
            }

            // Ultimate fallback: launch default browser seamlessly for the login page
            try
            {
                // With shell execution the URL goes to the system's default handler for http
                // links.
                var psi = new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch { }
        }
    }
}
