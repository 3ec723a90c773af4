using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ArkLiveLauncher.Tests
{
    public class FailureTests
    {
        [Fact]
        public async Task ChecksumTextThatIsNoSha256IsRefusedBeforeTheDownload()
        {
            using (var launch = new Launch())
            {
                // An HTML page is not a hex digest. The run must throw after fetching only the
                // .sha256, and before requesting the zip.
                launch.Published = "<html>Not found</html>";
                await Assert.ThrowsAsync<InvalidDataException>(() => launch.Run());
                Assert.Equal(new[] { "/downloads/ark-live-runtime.zip.sha256" }, launch.Requests);
            }
        }

        [Fact]
        public async Task DownloadWhoseSha256DiffersFromThePublishedOneIsNotInstalled()
        {
            using (var launch = new Launch())
            {
                // The published hash belongs to a different zip, so the download fails the check.
                // It must leave nothing in runtime-cache, not even a partial folder.
                launch.Published = Launch.Sha256(Launch.BuildZip("Microsoft.Web.WebView2.Core.dll"));
                await Assert.ThrowsAsync<InvalidDataException>(() => launch.Run());
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(launch.ArkRoot, "runtime-cache")));
            }
        }

        [Fact]
        public async Task ZipWithoutTheWebPageIsRefused()
        {
            using (var launch = new Launch())
            {
                // The argument names the one entry left out of the zip, here the web page.
                launch.Zip = Launch.BuildZip("native-web/index.html");
                launch.Published = Launch.Sha256(launch.Zip);
                await Assert.ThrowsAsync<InvalidDataException>(() => launch.Run());
                Assert.False(launch.Ready);
            }
        }

        [Fact]
        public async Task AppEndingWithAnErrorCodeAfterItIsReadyIsReported()
        {
            using (var launch = new Launch("ARK_STUB_EXIT_CODE=3"))
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => launch.Run());
                // The exit code is reported both in decimal and as 8-digit hex.
                Assert.Contains("3 (0x00000003)", error.Message);
                // The ready callback already ran, so the error comes from the exit code and not
                // from startup.
                Assert.True(launch.Ready);
            }
        }
    }
}
