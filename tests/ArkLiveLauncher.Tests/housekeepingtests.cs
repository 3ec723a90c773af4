using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ArkLiveLauncher.Tests
{
    public class HousekeepingTests
    {
        [Fact]
        public async Task OnlyTheNewestNativeLogsAndYoungTemporaryFoldersAreKept()
        {
            using (var launch = new Launch())
            {
                var logs = Directory.CreateDirectory(Path.Combine(launch.ArkRoot, "logs")).FullName;
                // Log i is i + 1 hours old, so log 0 is the newest and log 13 the oldest.
                for (int i = 0; i < 14; i++)
                {
                    var log = Path.Combine(logs, "native-test-" + i + ".log");
                    File.WriteAllText(log, "");
                    File.SetLastWriteTimeUtc(log, DateTime.UtcNow.AddHours(-1 - i));
                }
                var cache = Path.Combine(launch.ArkRoot, "runtime-cache");
                var temp = Path.Combine(Path.GetTempPath(), "ARKLive");
                var tag = Guid.NewGuid().ToString("N");
                // These folders are 13 hours old and carry the stage-, stale- or session- prefix,
                // so the run must delete them.
                var old = new[] { Path.Combine(cache, "stage-" + tag), Path.Combine(cache, "stale-" + tag), Path.Combine(temp, "session-" + tag) };
                // These folders also start with stage- or session-, but they are new, so they
                // survive. Age is part of the rule, not only the name.
                var young = new[] { Path.Combine(cache, "stage-young-" + tag), Path.Combine(temp, "session-young-" + tag) };
                // These folders are old but carry another prefix, so they must be left alone.
                var otherNames = new[] { Path.Combine(cache, "other-" + tag), Path.Combine(temp, "other-" + tag) };
                foreach (var folder in young) Directory.CreateDirectory(folder);
                foreach (var folder in old) Directory.CreateDirectory(folder);
                foreach (var folder in otherNames) Directory.CreateDirectory(folder);
                foreach (var folder in old) Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow.AddHours(-13));
                foreach (var folder in otherNames) Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow.AddHours(-13));

                await launch.Run();

                // Only the 12 newest test logs, 0 to 11, may remain.
                for (int i = 0; i < 14; i++) Assert.Equal(i < 12, File.Exists(Path.Combine(logs, "native-test-" + i + ".log")));
                foreach (var folder in old) Assert.False(Directory.Exists(folder), folder);
                foreach (var folder in young) Assert.True(Directory.Exists(folder), folder);
                foreach (var folder in otherNames) Assert.True(Directory.Exists(folder), folder);
                // The temp folders lie outside DataHome, which Dispose does not remove, so the
                // test deletes its own.
                Directory.Delete(young[1]);
                Directory.Delete(otherNames[1]);
            }
        }
    }
}
