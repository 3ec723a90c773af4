using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ArkLiveLauncher.Tests
{
    public class FirstLaunchTests
    {
        [Fact]
        public async Task FirstLaunchInstallsTheRuntimeStartsTheAppAndWaitsForItsExit()
        {
            using (var launch = new Launch())
            {
                await launch.Run();

                // Both values must be among the percents passed to the status callback.
                Assert.Contains(94, launch.Percents);
                Assert.Contains(98, launch.Percents);
                Assert.True(launch.Ready);
                var hash = Launch.Sha256(launch.Zip);
                // The cache folder is named after the zip's hash, and it holds that same hash in
                // verified.sha256. Trim allows for a trailing newline.
                Assert.Equal(hash, File.ReadAllText(Path.Combine(launch.ArkRoot, "runtime-cache", hash, "verified.sha256")).Trim());
                Assert.Contains("runtime-cache=installed", launch.Log);
                Assert.Contains("attempt-ready mode=normal", launch.Log);
                Assert.Contains("application-exit mode=normal code=0", launch.Log);
            }
        }
    }
}
