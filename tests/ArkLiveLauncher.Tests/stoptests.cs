using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace ArkLiveLauncher.Tests
{
    public class StopTests
    {
        [Fact]
        public async Task StopChildEndsTheRunningApp()
        {
            // At 60 seconds the app is still running when StopChild is called from the ready
            // callback.
            using (var launch = new Launch("ARK_STUB_RUN_SECONDS=60"))
            {
                var watch = Stopwatch.StartNew();
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => launch.Run(Runtime.StopChild));
                // Finishing far below 60 seconds shows the app was ended rather than left to
                // finish.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), watch.Elapsed.ToString());
                // An ended app counts as an exit with an error code, so Run throws.
                Assert.Contains("Локальное приложение завершилось с кодом", error.Message);
                Assert.False(Launch.Running(launch.StandInPid()));
            }
        }
    }
}
