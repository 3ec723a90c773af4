using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ArkLiveLauncher.Tests
{
    public class CacheTests
    {
        [Fact]
        public async Task SecondLaunchRunsFromTheCacheAndAVersionThatNoLongerChecksIsDownloadedAgain()
        {
            using (var launch = new Launch())
            {
                await launch.Run();
                await launch.Run();
                // The second run requests only the checksum and not the zip, so the runtime came
                // from the cache.
                Assert.Equal(new[] { "/downloads/ark-live-runtime.zip.sha256" }, launch.Requests);
                Assert.Contains("runtime-cache=hit", launch.Log);

                var hash = Launch.Sha256(launch.Zip);
                var cachedZip = Path.Combine(launch.ArkRoot, "runtime-cache", hash, "runtime.zip");
                // Appending bytes changes the cached zip's SHA-256. The next run must download and
                // install it again, which restores the published bytes.
                File.AppendAllText(cachedZip, "altered");
                await launch.Run();
                Assert.Contains("/downloads/ark-live-runtime.zip", launch.Requests);
                Assert.Contains("runtime-cache=miss", launch.Log);
                Assert.Contains("runtime-cache=installed", launch.Log);
                Assert.Equal(hash, Launch.Sha256(File.ReadAllBytes(cachedZip)));
            }
        }
    }
}
