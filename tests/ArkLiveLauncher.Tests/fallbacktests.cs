using System;
using System.Threading.Tasks;
using Xunit;

namespace ArkLiveLauncher.Tests
{
    public class FallbackTests
    {
        [Fact]
        public async Task AppFailingInNormalModeIsStartedInCompatMode()
        {
            using (var launch = new Launch("ARK_STUB_FAIL_MODES=normal"))
            {
                await launch.Run();
                Assert.Contains("attempt-exit-before-ready mode=normal", launch.Log);
                Assert.Contains("attempt-ready mode=compat", launch.Log);
            }
        }

        [Fact]
        public async Task EveryModeFailingIsReportedWithTheLastExitCodeAndNativeLog()
        {
            using (var launch = new Launch("ARK_STUB_FAIL_MODES=normal,compat,software"))
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => launch.Run());
                // The launcher's messages are in Russian, and these checks match their exact text.
                Assert.Contains("Последняя ошибка: 1 (0x00000001).", error.Message);
                Assert.Matches("Журнал для диагностики: .*/ARKLive/logs/native-[-0-9]+-software\\.log", error.Message);
                Assert.Contains("attempt-exit-before-ready mode=compat", launch.Log);
                Assert.False(launch.Ready);
            }
        }

        [Fact]
        public async Task ForcedSoftwareModeIsTriedAloneAndAHungAppIsEndedAfterTheTimeout()
        {
            using (var launch = new Launch("ARK_LIVE_FORCE_COMPAT_MODE=software", "ARK_STUB_HANG_MODES=software"))
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => launch.Run());
                Assert.Contains("тайм-аут запуска", error.Message);
                Assert.Contains("attempt-timeout mode=software after=30s", launch.Log);
                Assert.DoesNotContain("mode=normal", launch.Log);
                Assert.DoesNotContain("mode=compat", launch.Log);
                Assert.False(Launch.Running(launch.StandInPid()));
            }
        }
    }
}
