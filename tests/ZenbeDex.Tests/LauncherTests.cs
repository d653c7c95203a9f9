/*
 * Integration tests start the built launcher as a child process inside a throwaway home and check
 * what it runs: a php server, xdg-open, or an Edge app window. The constructor creates that home
 * and a bin folder of fake programs, and RunLauncher puts bin first on PATH so the launcher finds
 * the fakes. Fakes made by WriteRecorder write their arguments to a file, which WaitForRecord
 * polls for. Two tests hold port 8000 with a TcpListener so the launcher finds it already served.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZenbeDex.Tests
{
    // Each test starts the built launcher as a user would, with a fresh HOME and XDG_DATA_HOME
    // (LocalApplicationData on Linux) and a folder in front of PATH whose xdg-open records the URL
    // it is handed, in place of the default browser.
    [UnsupportedOSPlatform("windows")]
    public class LauncherTests : IDisposable
    {
        private const string LoginUrl = "http://localhost:8000/login";
        /// <summary>
        /// The Guid in "N" form makes the folder unique, so each test gets its own files; Dispose
        /// deletes the folder recursively.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "ZenbeDex.Tests." + Guid.NewGuid().ToString("N"));
        private readonly string bin;

        public LauncherTests()
        {
            bin = Path.Combine(home, "bin");
            Directory.CreateDirectory(bin);
            // Every test gets this recorder, so no real browser opens and a call to xdg-open
            // always leaves a record file.
            WriteRecorder(Path.Combine(bin, "xdg-open"), Path.Combine(home, "xdg-open.args"));
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        [Fact]
        public async Task StartsPhpServerAndOpensLoginPageInDefaultBrowser()
        {
            // A php in front of the real one notes its process id, so that the server can be stopped.
            string realPhp = Environment.GetEnvironmentVariable("PATH").Split(':')
                .Select(d => Path.Combine(d, "php")).First(File.Exists);
            // The shell writes its own pid, then exec turns that same process into php, so php.pid
            // names the server itself.
            WriteScript(Path.Combine(bin, "php"), string.Format("echo $$ > \"{0}\"\nexec \"{1}\" \"$@\"", Path.Combine(home, "php.pid"), realPhp));

            RunLauncher();
            int phpPid = int.Parse(File.ReadAllText(Path.Combine(home, "php.pid")));
            try
            {
                using (var http = new HttpClient())
                {
                    var response = await http.GetAsync("http://127.0.0.1:8000/login");
                    string page = await response.Content.ReadAsStringAsync();
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Contains("<form", page);
                    Assert.Contains("type=\"password\"", page);
                }
                Assert.Equal(LoginUrl, WaitForRecord("xdg-open.args"));
            }
            finally
            {
                // Killing in finally frees port 8000 even when an assertion fails.
                using (var php = Process.GetProcessById(phpPid))
                {
                    php.Kill();
                    php.WaitForExit();
                }
            }
        }

        [Fact]
        public void StartsNoPhpWhenPortIsAlreadyServed()
        {
            // If php ran, this recorder would create php.args, so the file's absence shows php was
            // never started.
            WriteRecorder(Path.Combine(bin, "php"), Path.Combine(home, "php.args"));
            var listener = new TcpListener(IPAddress.Loopback, 8000);
            listener.Start();
            try
            {
                RunLauncher();
                Assert.Equal(LoginUrl, WaitForRecord("xdg-open.args"));
                Assert.False(File.Exists(Path.Combine(home, "php.args")));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void OpensAppWindowWithOwnProfileWhenEdgeIsInstalled()
        {
            // Backslashes are plain characters on Linux, so this is a single file directly in
            // home, the folder XDG_DATA_HOME points at.
            WriteRecorder(Path.Combine(home, "Microsoft\\Edge\\Application\\msedge.exe"), Path.Combine(home, "msedge.args"));
            var listener = new TcpListener(IPAddress.Loopback, 8000);
            listener.Start();
            try
            {
                RunLauncher();
                string profile = Path.Combine(home, "RendaTiaPOS", "AppProfile");
                // The recorder prints each argument on its own line, so splitting on newlines
                // recovers the argument list.
                string[] args = WaitForRecord("msedge.args").Split('\n');
                Assert.Contains("--app=" + LoginUrl, args);
                Assert.Contains("--user-data-dir=" + profile, args);
                Assert.True(Directory.Exists(profile));
                Assert.False(File.Exists(Path.Combine(home, "xdg-open.args")));
            }
            finally
            {
                listener.Stop();
            }
        }

        private void RunLauncher()
        {
            // Output is not redirected: a php server started by the launcher inherits it and keeps it open.
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ZenbeDex"))
            {
                UseShellExecute = false,
                WorkingDirectory = home
            };
            psi.Environment["HOME"] = home;
            psi.Environment["XDG_DATA_HOME"] = home;
            // bin goes first so the fake programs shadow the real ones of the same name.
            psi.Environment["PATH"] = bin + ":" + psi.Environment["PATH"];
            using (var launcher = Process.Start(psi))
            {
                // The launcher must exit within 20 seconds.
                Assert.True(launcher.WaitForExit(20000));
            }
        }

        // The recorded programs run after the launcher hands them on, so their record may come late.
        private string WaitForRecord(string name)
        {
            string path = Path.Combine(home, name);
            // The loop tries at most 50 times with 100 ms sleeps, which is about 5 seconds, and
            // stops early once the file exists and is non-empty. If the file never appears,
            // ReadAllText throws.
            for (int i = 0; i < 50 && !(File.Exists(path) && new FileInfo(path).Length > 0); i++)
                Thread.Sleep(100);
            // The trim drops printf's final newline, so a record holding one argument equals that
            // argument.
            return File.ReadAllText(path).TrimEnd('\n');
        }

        private static void WriteRecorder(string path, string record)
        {
            // printf repeats its format for each argument, giving one line per argument. The >
            // overwrites the file on each run.
            WriteScript(path, string.Format("printf '%s\\n' \"$@\" > \"{0}\"", record));
        }

        private static void WriteScript(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Without the execute bit the script could not be run as a program.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}
