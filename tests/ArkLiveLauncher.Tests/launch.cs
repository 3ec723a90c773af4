using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArkLiveLauncher.Tests
{
    // What the tests share: the update server on 127.0.0.1, the runtime zip made of the app
    // stand-in, a data folder of the test's own and the environment of one launch.
    internal sealed class Launch : IDisposable
    {
        /// <summary>
        /// The server and current are static and shared by every test. Environment variables are
        /// process-wide. Parallel tests would therefore mix their launches, which is why
        /// parallelization is disabled.
        /// </summary>
        private static readonly HttpListener Server = StartServer();
        private static Launch current;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        /// <summary>
        /// Each Launch gets its own folder. XDG_DATA_HOME points the launcher there, so ArkRoot is
        /// DataHome/ARKLive.
        /// </summary>
        public readonly string DataHome = Path.Combine(Path.GetTempPath(), "ark-live-test-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Requests = new List<string>();
        public readonly List<int> Percents = new List<int>();
        public byte[] Zip;
        public string Published;
        public bool Ready;

        public Launch(params string[] environment)
        {
            Zip = BuildZip();
            // The default checksum text follows sha256sum format: the hex digest, two spaces, the
            // file name and a newline.
            Published = Sha256(Zip) + "  ark-live-runtime.zip\n";
            Set("XDG_DATA_HOME", DataHome);
            Set("ARK_STUB_RUN_SECONDS", "1");
            foreach (var pair in environment)
            {
                // Each entry is NAME=value, split at the first '=', so a value may itself contain
                // '='. An entry without '=' throws ArgumentOutOfRangeException.
                Set(pair.Substring(0, pair.IndexOf('=')), pair.Substring(pair.IndexOf('=') + 1));
            }
            // Serve reads Zip and Published from current on every request. A test may change them
            // after construction, and the change takes effect on the next Run.
            current = this;
        }

        public string ArkRoot
        {
            get { return Path.Combine(DataHome, "ARKLive"); }
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(ArkRoot, "logs", "launcher-latest.log")); }
        }

        public Task Run(Action ready = null)
        {
            // Requests holds only the latest run's paths.
            Requests.Clear();
            return Runtime.Run((headline, percent, detail) => Percents.Add(percent), () =>
            {
                Ready = true;
                if (ready != null) ready();
            });
        }

        public int StandInPid()
        {
            var pid = 0;
            // If several native logs hold a pid, the last file listed wins. When none does, the
            // result is 0.
            foreach (var log in Directory.GetFiles(Path.Combine(ArkRoot, "logs"), "native-*.log"))
            {
                var match = Regex.Match(File.ReadAllText(log), "stand-in pid=(\\d+)");
                if (match.Success) pid = int.Parse(match.Groups[1].Value);
            }
            return pid;
        }

        public static byte[] BuildZip(string leftOut = null)
        {
            var files = new Dictionary<string, byte[]>
            {
                { "ArkLive.Native.exe", File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArkLive.Native.exe")) },
                { "native-web/index.html", Encoding.UTF8.GetBytes("<p>ARK Live</p>") },
                { "Microsoft.Web.WebView2.Core.dll", new byte[0] },
            };
            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the archive is disposed. Disposal writes
                // the zip's central directory, so ToArray must come after this block.
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var file in files)
                    {
                        if (file.Key == leftOut) continue;
                        using (var entry = archive.CreateEntry(file.Key).Open()) entry.Write(file.Value, 0, file.Value.Length);
                    }
                }
                return memory.ToArray();
            }
        }

        public static string Sha256(byte[] data)
        {
            // The result is 64 lower-case hex characters without dashes, the same form as the
            // published checksum.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static bool Running(int pid)
        {
            try
            {
                return !System.Diagnostics.Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has that pid.
                return false;
            }
        }

        public void Dispose()
        {
            // Saved values are restored, and a saved null removes the variable again.
            foreach (var pair in saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            try { Directory.Delete(DataHome, true); } catch { }
        }

        private void Set(string name, string value)
        {
            // Only the first value is saved, so a second Set of the same name still restores the
            // value from before the test.
            if (!saved.ContainsKey(name)) saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        private static HttpListener StartServer()
        {
            // Binding port 0 lets the system pick a free port, which is then released for
            // HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(root);
            server.Start();
            Task.Run(() => Serve(server));
            // The launcher downloads from this URL, and the checksum from the same URL with
            // .sha256 appended.
            Environment.SetEnvironmentVariable("ARK_LIVE_RUNTIME_URL", root + "downloads/ark-live-runtime.zip");

            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "taskkill.exe"))) stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            // The stubs folder goes first on PATH, so a call to taskkill finds the stub instead of
            // the system tool. The loop above climbs parent folders until it finds that folder.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return server;
        }

        private static async Task Serve(HttpListener server)
        {
            while (true)
            {
                var context = await server.GetContextAsync();
                var path = context.Request.Url.AbsolutePath;
                // Requests are added from the server's pool thread while the test runs on another.
                lock (current.Requests) current.Requests.Add(path);
                // Any path ending in .sha256 gets the checksum text, and every other path gets the
                // zip.
                var body = path.EndsWith(".sha256", StringComparison.Ordinal) ? Encoding.ASCII.GetBytes(current.Published) : current.Zip;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
