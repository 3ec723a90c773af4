// Stand-in for ArkLive.Native.exe, the product's native app that the runtime zip carries.
// It does only what the launcher watches: logs its mode, writes its ready file, runs, exits.
// ARK_STUB_RUN_SECONDS, ARK_STUB_EXIT_CODE, ARK_STUB_FAIL_MODES and ARK_STUB_HANG_MODES steer it.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ArkLive.Native
{
    internal static class Program
    {
        private static int Main()
        {
            var mode = Environment.GetEnvironmentVariable("ARK_LIVE_COMPAT_MODE") ?? "";
            var pid = Process.GetCurrentProcess().Id;
            File.AppendAllText(Environment.GetEnvironmentVariable("ARK_LIVE_LOG_FILE"), DateTime.UtcNow.ToString("O") + " stand-in pid=" + pid + " mode=" + mode + Environment.NewLine);
            if (Listed("ARK_STUB_FAIL_MODES", mode)) return 1;
            if (Listed("ARK_STUB_HANG_MODES", mode)) Thread.Sleep(Timeout.Infinite);
            File.WriteAllText(Environment.GetEnvironmentVariable("ARK_LIVE_READY_FILE"), "{\"pid\":" + pid + ",\"mode\":\"" + mode + "\"}");
            Thread.Sleep(Number("ARK_STUB_RUN_SECONDS", 10) * 1000);
            return Number("ARK_STUB_EXIT_CODE", 0);
        }

        private static bool Listed(string variable, string mode)
        {
            return Array.IndexOf((Environment.GetEnvironmentVariable(variable) ?? "").Split(','), mode) >= 0;
        }

        private static int Number(string variable, int fallback)
        {
            int value;
            return int.TryParse(Environment.GetEnvironmentVariable(variable), out value) ? value : fallback;
        }
    }
}
