/*
 * Downloads, verifies, caches and launches a native runtime, then waits for it to exit. Run
 * fetches a published SHA-256 digest, and PrepareRuntime either reuses a cache entry named by that
 * digest or installs a fresh one. StartAndWaitForReady then launches the executable in one or more
 * graphics modes until it writes a ready file naming its own process id. The static field child
 * holds the live process so StopChild can end its tree; each launch sets it and each failure or
 * exit clears it. Session and cache staging directories are deleted only after path checks, with
 * retries and a fallback that schedules deletion at restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ArkLiveLauncher
{
    internal static class Runtime
    {
        /// <summary>
        /// ARK_LIVE_RUNTIME_URL overrides the default when set. Run appends ".sha256" to this same
        /// URL to fetch the digest, and both requests add a tick-count query string.
        /// </summary>
        private static readonly string RuntimeUrl = Environment.GetEnvironmentVariable("ARK_LIVE_RUNTIME_URL") ?? "https://updates.example/downloads/ark-live-runtime.zip";
        /// <summary>
        /// MoveFileEx with this flag and a null target asks Windows to delete the path at the next
        /// restart. It is used only after ordinary deletion has failed repeatedly.
        /// </summary>
        private const int MoveFileDelayUntilReboot = 0x00000004;
        /// <summary>
        /// How long StartAndWaitForReady polls for the ready file in each mode before it kills the
        /// process tree.
        /// </summary>
        private const int StartupTimeoutSeconds = 30;
        /// <summary>
        /// Shared by Run, StartAndWaitForReady and StopChild without locking. It holds the process
        /// currently starting or running, or null between attempts and after exit.
        /// </summary>
        private static Process child;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFile, string newFile, int flags);

        /// <summary>
        /// Kills the current child and all its descendants through taskkill /T /F, waiting at most
        /// 3 seconds. Every error is swallowed, including one from a child that is already
        /// disposed. The field itself is left for Run to clear.
        /// </summary>
        public static void StopChild()
        {
            try
            {
                if (child != null && !child.HasExited)
                {
                    var info = new ProcessStartInfo();
                    info.FileName = "taskkill.exe";
                    info.Arguments = "/PID " + child.Id + " /T /F";
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;
                    using (var killer = Process.Start(info))
                    {
                        if (killer != null) killer.WaitForExit(3000);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// status receives a headline, a percent and a detail line; ready is called once, after the
        /// child signals readiness and before waiting for it to exit. The method throws on a
        /// malformed digest, a failed install, a failure in every launch mode or a nonzero exit
        /// code.
        /// </summary>
        public static async Task Run(Action<string, int, string> status, Action ready)
        {
            // This is a process-wide setting, so it is applied before any HttpClient is created
            // here.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ARKLive");
            var logsRoot = Path.Combine(dataRoot, "logs");
            // Made absolute so that the later IsDirectChild comparisons against cacheRoot line up
            // with the full paths they compute.
            var cacheRoot = Path.GetFullPath(Path.Combine(dataRoot, "runtime-cache"));
            Directory.CreateDirectory(dataRoot);
            Directory.CreateDirectory(logsRoot);
            Directory.CreateDirectory(cacheRoot);
            // Keeps only the 12 newest native logs, then removes stage- and stale- cache
            // directories older than 12 hours.
            CleanupOldLogs(logsRoot);
            CleanupCacheStaging(cacheRoot);

            var tempRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ARKLive"));
            Directory.CreateDirectory(tempRoot);
            // Removes session directories last written more than 12 hours ago. This session's
            // directory is created afterwards, so it is never a candidate.
            CleanupStale(tempRoot);
            // Process id plus tick count keeps concurrent launchers apart. The "session-" prefix
            // is what IsSafeSession requires before SafeDelete will remove the directory.
            var sessionRoot = Path.Combine(tempRoot, "session-" + Process.GetCurrentProcess().Id + "-" + DateTime.UtcNow.Ticks);
            Directory.CreateDirectory(sessionRoot);

            try
            {
                string hash;
                var cacheBust = DateTime.UtcNow.Ticks.ToString();
                status("Проверка свежей версии…", 5, "Соединение с защищённым сервером обновлений.");
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromMinutes(1);
                    http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    var text = await http.GetStringAsync(RuntimeUrl + ".sha256?t=" + cacheBust);
                    // Takes the first space-separated token and lowercases it. A line such as "<64
                    // hex> runtime.zip" yields just the digest, which IsSha256 then checks as
                    // exactly 64 lowercase hex characters.
                    hash = text.Trim().Split(' ')[0].ToLowerInvariant();
                }

                if (!IsSha256(hash)) throw new InvalidDataException("Сервер обновлений вернул некорректную контрольную сумму.");

                var launcherLog = Path.Combine(logsRoot, "launcher-latest.log");
                // Truncates the launcher log, so it only ever describes the latest run.
                BeginLauncherLog(launcherLog, hash);
                // Returns the "runtime" subfolder of the cache entry for this digest, downloading
                // and installing the archive only on a cache miss.
                var runtimeDirectory = await PrepareRuntime(hash, cacheRoot, status, launcherLog);
                var nativeApplication = Path.Combine(runtimeDirectory, "ArkLive.Native.exe");
                if (!File.Exists(nativeApplication)) throw new InvalidDataException("В кэшированной версии не хватает файлов запуска.");

                var forcedCompatMode = (Environment.GetEnvironmentVariable("ARK_LIVE_FORCE_COMPAT_MODE") ?? "").Trim().ToLowerInvariant();
                // Without an override, or with any unrecognised value, the modes are normal,
                // compat, software. "compat" skips normal, and "software" runs software only. Each
                // mode gets exactly one attempt.
                var launchModes = forcedCompatMode == "software" ? new[] { "software" } : (forcedCompatMode == "compat" ? new[] { "compat", "software" } : new[] { "normal", "compat", "software" });
                LaunchAttempt lastAttempt = null;
                for (int modeIndex = 0; modeIndex < launchModes.Length; modeIndex++)
                {
                    var mode = launchModes[modeIndex];
                    if (mode == "normal") status("Запуск ARK Live…", 98, "Ждём готовности защищённого окна приложения.");
                    else if (mode == "compat") status("Включаем режим совместимости…", 98, "Повторный запуск с совместимым графическим режимом.");
                    else status("Включаем программную графику…", 98, "Последняя попытка запуска без зависимости от видеодрайвера.");

                    // On any failure the attempt has already stopped and disposed its process and
                    // cleared child.
                    lastAttempt = await StartAndWaitForReady(nativeApplication, runtimeDirectory, dataRoot, logsRoot, launcherLog, mode);
                    if (lastAttempt.Ready) break;
                    // The 900 ms pause happens only between attempts, never after the last mode.
                    if (modeIndex + 1 < launchModes.Length)
                    {
                        await Task.Delay(900);
                    }
                }

                if (lastAttempt == null || !lastAttempt.Ready || lastAttempt.Process == null)
                {
                    // The reason is chosen in this order: timeout, then recorded exit code, then
                    // generic text. The generic text covers a Process.Start that threw or returned
                    // null.
                    var reason = lastAttempt != null && lastAttempt.TimedOut ? "тайм-аут запуска" : (lastAttempt != null && lastAttempt.ExitCode.HasValue ? FormatExitCode(lastAttempt.ExitCode.Value) : "неизвестная ошибка");
                    var logPath = lastAttempt != null ? lastAttempt.LogPath : launcherLog;
                    throw new InvalidOperationException(
                        "ARK Live не удалось открыть даже в режиме совместимости.\r\n\r\n" +
                        "Последняя ошибка: " + reason + ".\r\n" +
                        "Журнал для диагностики: " + logPath + "\r\n\r\n" +
                        "Приложению требуется 64-битная Windows 10 или Windows 11.");
                }

                // Publishes the ready process so StopChild can end it while Run awaits its exit.
                child = lastAttempt.Process;
                ready();
                // Completes when the process exits by any means, including termination through
                // StopChild. Any resulting nonzero code reaches the throw below.
                int code = await WaitForExit(child);
                AppendLauncherLog(launcherLog, "application-exit mode=" + lastAttempt.Mode + " code=" + FormatExitCode(code));
                child.Dispose();
                child = null;
                if (code != 0) throw new InvalidOperationException("Локальное приложение завершилось с кодом " + FormatExitCode(code) + ".\r\nЖурнал для диагностики: " + lastAttempt.LogPath);
            }
            finally
            {
                // Runs on success and on every exception path.
                SafeDelete(sessionRoot, tempRoot);
            }
        }

        /// <summary>
        /// Outcome of one launch. Ready is true only with a live Process. An early exit sets
        /// ExitCode and nulls Process. A timeout sets TimedOut, and sets ExitCode only if the
        /// process had exited after the kill.
        /// </summary>
        private sealed class LaunchAttempt
        {
            public Process Process;
            public string Mode;
            public string LogPath;
            public bool Ready;
            public bool TimedOut;
            public int? ExitCode;
        }

        private static async Task<LaunchAttempt> StartAndWaitForReady(
            string nativeApplication,
            string runtimeDir,
            string dataRoot,
            string logsRoot,
            string launcherLog,
            string mode)
        {
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
            // A new GUID per attempt prevents a ready file left by an earlier attempt from being
            // matched. The child learns this path through ARK_LIVE_READY_FILE.
            var readyFile = Path.Combine(runtimeDir, "ready-" + mode + "-" + Guid.NewGuid().ToString("N") + ".json");
            // A millisecond stamp plus the mode keeps each attempt's log distinct. The "native-"
            // prefix lets CleanupOldLogs prune these logs.
            var nativeLog = Path.Combine(logsRoot, "native-" + stamp + "-" + mode + ".log");
            // The same profile directory is reused across every mode and every run.
            var profile = Path.Combine(dataRoot, "webview2-profile");
            var crashDir = Path.Combine(logsRoot, "crashes");
            Directory.CreateDirectory(crashDir);

            var info = new ProcessStartInfo();
            info.FileName = nativeApplication;
            info.Arguments = "";
            info.WorkingDirectory = runtimeDir;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // The child receives all of its paths and its mode only through these variables. They
            // take effect because UseShellExecute is false.
            info.EnvironmentVariables["ARK_LIVE_DATA_DIR"] = dataRoot;
            info.EnvironmentVariables["ARK_CLOUD_CONFIG_URL"] = "https://updates.example/ark-config.json";
            info.EnvironmentVariables["ARK_LIVE_READY_FILE"] = readyFile;
            info.EnvironmentVariables["ARK_LIVE_PROFILE_DIR"] = profile;
            info.EnvironmentVariables["ARK_LIVE_COMPAT_MODE"] = mode;
            info.EnvironmentVariables["ARK_LIVE_LOG_DIR"] = logsRoot;
            info.EnvironmentVariables["ARK_LIVE_LOG_FILE"] = nativeLog;

            // LogPath points at the native log from the start, so even an attempt that never
            // started reports a log path.
            var attempt = new LaunchAttempt { Mode = mode, LogPath = nativeLog };
            AppendLauncherLog(launcherLog, "attempt-start mode=" + mode + " native-log=" + nativeLog);
            try
            {
                attempt.Process = Process.Start(info);
                // Set at once so StopChild can reach a process that is still starting up.
                child = attempt.Process;
            }
            catch (Exception launchError)
            {
                AppendLauncherLog(launcherLog, "attempt-start-failed mode=" + mode + " error=" + launchError.GetType().Name + ": " + launchError.Message);
                // ExitCode stays null, which leads Run to report the generic reason if this is the
                // last mode.
                attempt.ExitCode = null;
                return attempt;
            }

            if (attempt.Process == null)
            {
                AppendLauncherLog(launcherLog, "attempt-start-failed mode=" + mode + " error=Process.Start returned null");
                return attempt;
            }

            // Polls every 120 ms and checks the ready file before checking for exit. A process
            // that writes its ready file and then exits within one interval still counts as ready.
            var deadline = DateTime.UtcNow.AddSeconds(StartupTimeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                if (ReadyFileMatches(readyFile, attempt.Process.Id))
                {
                    attempt.Ready = true;
                    AppendLauncherLog(launcherLog, "attempt-ready mode=" + mode + " pid=" + attempt.Process.Id);
                    TryDeleteFile(readyFile);
                    return attempt;
                }

                if (attempt.Process.HasExited)
                {
                    attempt.ExitCode = attempt.Process.ExitCode;
                    AppendLauncherLog(launcherLog, "attempt-exit-before-ready mode=" + mode + " code=" + FormatExitCode(attempt.ExitCode.Value));
                    attempt.Process.Dispose();
                    attempt.Process = null;
                    child = null;
                    TryDeleteFile(readyFile);
                    return attempt;
                }

                await Task.Delay(120);
            }

            attempt.TimedOut = true;
            AppendLauncherLog(launcherLog, "attempt-timeout mode=" + mode + " after=" + StartupTimeoutSeconds + "s");
            // Kills the whole tree, then records the exit code if it is available. Errors from
            // reading the code or from Dispose are ignored.
            StopProcessTree(attempt.Process);
            try
            {
                if (attempt.Process.HasExited) attempt.ExitCode = attempt.Process.ExitCode;
                attempt.Process.Dispose();
            }
            catch { }
            attempt.Process = null;
            child = null;
            TryDeleteFile(readyFile);
            return attempt;
        }

        /// <summary>
        /// Plain substring search with no JSON parsing: for pid 4120 it looks for the text
        /// "pid":4120 with no space after the colon. A read that fails because the file is missing
        /// or still being written returns false, and the next poll tries again.
        /// </summary>
        private static bool ReadyFileMatches(string path, int processId)
        {
            try
            {
                if (!File.Exists(path)) return false;
                string payload = File.ReadAllText(path);
                return payload.IndexOf("\"pid\":" + processId, StringComparison.Ordinal) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Subscribes to Exited before checking HasExited, so an exit between the two is not
        /// missed. TrySetResult lets both paths race without throwing. If ExitCode cannot be read
        /// in the handler, the result is -1.
        /// </summary>
        private static Task<int> WaitForExit(Process process)
        {
            var exited = new TaskCompletionSource<int>();
            process.EnableRaisingEvents = true;
            process.Exited += delegate
            {
                try { exited.TrySetResult(process.ExitCode); }
                catch { exited.TrySetResult(-1); }
            };
            if (process.HasExited) exited.TrySetResult(process.ExitCode);
            return exited.Task;
        }

        /// <summary>
        /// Same taskkill tree kill as StopChild, but for the given process. Null or exited
        /// processes are ignored.
        /// </summary>
        private static void StopProcessTree(Process process)
        {
            try
            {
                if (process == null || process.HasExited) return;
                var info = new ProcessStartInfo();
                info.FileName = "taskkill.exe";
                info.Arguments = "/PID " + process.Id + " /T /F";
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                using (var killer = Process.Start(info))
                {
                    if (killer != null) killer.WaitForExit(3000);
                }
            }
            catch { }
        }

        private static string FormatExitCode(int code)
        {
            // Appends the unsigned hex form for diagnosis, e.g. -1 becomes "-1 (0xFFFFFFFF)".
            return code + " (0x" + ((uint)code).ToString("X8") + ")";
        }

        /// <summary>
        /// Writes a fresh header with a round-trip UTC timestamp, OS version, process and OS
        /// bitness and the expected digest. Failures are ignored so logging never blocks the
        /// launch.
        /// </summary>
        private static void BeginLauncherLog(string path, string runtimeHash)
        {
            try
            {
                var info =
                    DateTime.UtcNow.ToString("O") + " launcher-start" + Environment.NewLine +
                    "os=" + Environment.OSVersion + " process64=" + Environment.Is64BitProcess + " os64=" + Environment.Is64BitOperatingSystem + Environment.NewLine +
                    "runtime-sha256=" + runtimeHash + Environment.NewLine;
                File.WriteAllText(path, info);
            }
            catch { }
        }

        /// <summary>
        /// One line per event, prefixed with a round-trip UTC timestamp. Write errors are
        /// swallowed.
        /// </summary>
        private static void AppendLauncherLog(string path, string message)
        {
            try
            {
                File.AppendAllText(path, DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
            }
            catch { }
        }

        private static void CleanupOldLogs(string logsRoot)
        {
            try
            {
                var items = new DirectoryInfo(logsRoot).GetFiles("native-*.log", SearchOption.TopDirectoryOnly);
                // Sorted newest first by last write time, so deleting from index 12 onward keeps
                // the 12 newest; with 15 logs, the 3 oldest go.
                Array.Sort(items, (left, right) => right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc));
                for (int i = 12; i < items.Length; i++)
                {
                    try { items[i].Delete(); } catch { }
                }
            }
            catch { }
        }

        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// A cache entry is cacheRoot/&lt;digest&gt; holding runtime.zip, runtime/ and
        /// verified.sha256. On a miss, everything is built in a staging directory and moved into
        /// place with a single Directory.Move. That way, an entry under the digest name only ever
        /// appears after its checks have passed.
        /// </summary>
        private static async Task<string> PrepareRuntime(
            string expected,
            string cacheRoot,
            Action<string, int, string> status,
            string launcherLog)
        {
            var versionRoot = Path.Combine(cacheRoot, expected);
            var extract = Path.Combine(versionRoot, "runtime");
            status("Проверка локального обновления…", 12, "Проверяем целостность сохранённой версии без повторного скачивания.");
            // A hit requires all three items, a matching marker and a fresh hash of the zip equal
            // to the expected digest.
            if (CachedRuntimeValid(versionRoot, expected))
            {
                AppendLauncherLog(launcherLog, "runtime-cache=hit path=" + versionRoot);
                status("Версия уже обновлена", 94, "Запуск из проверенного локального кэша.");
                return extract;
            }

            AppendLauncherLog(launcherLog, "runtime-cache=miss path=" + versionRoot);
            // Staging lives inside cacheRoot so the final Directory.Move is a rename on the same
            // volume. The "stage-" prefix lets SafeDeleteCacheEntry and CleanupCacheStaging remove
            // it.
            var staging = Path.Combine(cacheRoot, "stage-" + Process.GetCurrentProcess().Id + "-" + DateTime.UtcNow.Ticks);
            Directory.CreateDirectory(staging);
            try
            {
                var zip = Path.Combine(staging, "runtime.zip");
                var stagedRuntime = Path.Combine(staging, "runtime");
                status("Загрузка обновления…", 15, "Новая версия скачивается один раз и останется в локальном кэше.");
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromMinutes(5);
                    http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    using (var response = await http.GetAsync(RuntimeUrl + "?t=" + DateTime.UtcNow.Ticks, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        // Without a Content-Length, total is 0, so progress stays at 15 and only
                        // the megabytes received are shown.
                        long total = response.Content.Headers.ContentLength ?? 0;
                        long done = 0;
                        using (var input = await response.Content.ReadAsStreamAsync())
                        using (var output = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
                        {
                            var buffer = new byte[131072];
                            int shownPercent = -1;
                            int count;
                            while ((count = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await output.WriteAsync(buffer, 0, count);
                                done += count;
                                // Maps the download onto 15–82 percent; e.g. 30 MB of 60 MB gives
                                // 30*67/60 = 33 by integer division, so 48. Math.Min caps the
                                // result if more bytes arrive than were advertised.
                                int percent = total > 0 ? 15 + (int)Math.Min(67, done * 67 / total) : 15;
                                // Reports only when the integer percent changes, which keeps
                                // status calls to roughly 68.
                                if (percent != shownPercent)
                                {
                                    shownPercent = percent;
                                    string mb = total > 0
                                        ? string.Format("Получено {0:0.0} из {1:0.0} МБ.", done / 1048576.0, total / 1048576.0)
                                        : string.Format("Получено {0:0.0} МБ.", done / 1048576.0);
                                    status("Загрузка обновления…", percent, mb);
                                }
                            }
                        }
                    }
                }

                status("Проверка обновления…", 84, "Сверяем SHA-256 перед распаковкой.");
                var actualHash = Hash(zip);
                // The archive is checked against the published digest before extraction, so an
                // unverified archive is never unpacked.
                if (!string.Equals(actualHash, expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Контрольная сумма загруженного обновления не совпала с опубликованной.");

                status("Установка обновления…", 88, "Распаковываем новую версию в постоянный локальный кэш.");
                ZipFile.ExtractToDirectory(zip, stagedRuntime);
                if (!RuntimeFilesExist(stagedRuntime))
                    throw new InvalidDataException("В загруженном обновлении не хватает файлов запуска.");

                // The marker is written only after the hash and file checks have passed, so
                // CachedRuntimeValid can rely on it.
                File.WriteAllText(Path.Combine(staging, "verified.sha256"), expected + Environment.NewLine);
                // Another launcher may have installed the same digest meanwhile. A valid entry is
                // reused, and the finally block discards this staging. An invalid one is renamed
                // aside and deleted so the name is free.
                if (Directory.Exists(versionRoot))
                {
                    if (CachedRuntimeValid(versionRoot, expected))
                    {
                        AppendLauncherLog(launcherLog, "runtime-cache=race-hit path=" + versionRoot);
                        return extract;
                    }
                    QuarantineCachedVersion(versionRoot, cacheRoot);
                }
                try
                {
                    // An IOException here usually means the target appeared after the check above.
                    // That is accepted only if the entry that won is itself valid.
                    Directory.Move(staging, versionRoot);
                }
                catch (IOException)
                {
                    if (!CachedRuntimeValid(versionRoot, expected)) throw;
                    AppendLauncherLog(launcherLog, "runtime-cache=race-hit path=" + versionRoot);
                    return extract;
                }
                // Re-hashes the zip after the move as a final check of the installed entry.
                if (!CachedRuntimeValid(versionRoot, expected))
                    throw new InvalidDataException("Установленная версия не прошла финальную проверку целостности.");

                AppendLauncherLog(launcherLog, "runtime-cache=installed path=" + versionRoot);
                status("Обновление установлено", 94, "Следующий запуск не потребует повторного скачивания.");
                return extract;
            }
            finally
            {
                // After a successful move the staging path no longer exists, so this only removes
                // leftovers from failed or raced installs.
                if (Directory.Exists(staging)) SafeDeleteCacheEntry(staging, cacheRoot);
            }
        }

        private static string Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var s = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Only lowercase hex is accepted. QuarantineCachedVersion also uses this check to confirm
        /// that a directory name looks like a digest.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 64) return false;
            foreach (char c in value)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }

        private static bool RuntimeFilesExist(string runtimeDir)
        {
            return File.Exists(Path.Combine(runtimeDir, "ArkLive.Native.exe")) &&
                File.Exists(Path.Combine(runtimeDir, "native-web", "index.html")) &&
                File.Exists(Path.Combine(runtimeDir, "Microsoft.Web.WebView2.Core.dll"));
        }

        /// <summary>
        /// Cheap existence and marker checks come first and the full re-hash comes last. Any IO
        /// error counts as invalid, which leads to a fresh download.
        /// </summary>
        private static bool CachedRuntimeValid(string versionRoot, string expected)
        {
            try
            {
                var zip = Path.Combine(versionRoot, "runtime.zip");
                var runtimeDir = Path.Combine(versionRoot, "runtime");
                var sumPath = Path.Combine(versionRoot, "verified.sha256");
                if (!File.Exists(zip) || !File.Exists(sumPath) || !RuntimeFilesExist(runtimeDir)) return false;
                var savedSum = File.ReadAllText(sumPath).Trim();
                if (!string.Equals(savedSum, expected, StringComparison.OrdinalIgnoreCase)) return false;
                return string.Equals(Hash(zip), expected, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// True only when the parent of directory equals root, case-insensitively, after trimming
        /// trailing separators. e.g. cache\stage-1 under cache passes, but cache\a\stage-1 does
        /// not.
        /// </summary>
        private static bool IsDirectChild(string directory, string root)
        {
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            string parent = Path.GetDirectoryName(fullDirectory);
            return string.Equals(parent, rootFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletion guard: the path must sit directly in cacheRoot and carry a stage- or stale-
        /// name.
        /// </summary>
        private static bool IsSafeCacheTemporary(string directory, string cacheRoot)
        {
            if (!IsDirectChild(directory, cacheRoot)) return false;
            string name = Path.GetFileName(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar));
            return name.StartsWith("stage-", StringComparison.Ordinal) || name.StartsWith("stale-", StringComparison.Ordinal);
        }

        private static void CleanupCacheStaging(string cacheRoot)
        {
            try
            {
                string[] patterns = new[] { "stage-*", "stale-*" };
                foreach (var pattern in patterns)
                {
                    foreach (var directory in Directory.GetDirectories(cacheRoot, pattern, SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            // The 12-hour age threshold leaves alone directories that concurrent
                            // launchers may still be filling.
                            if (Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddHours(-12))
                                SafeDeleteCacheEntry(directory, cacheRoot);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Refuses any path that is not directly in cacheRoot or is not named like a digest.
        /// Renaming to stale- first frees the digest name at once, even if deletion must wait for a
        /// restart.
        /// </summary>
        private static void QuarantineCachedVersion(string versionRoot, string cacheRoot)
        {
            if (!IsDirectChild(versionRoot, cacheRoot) || !IsSha256(Path.GetFileName(versionRoot)))
                throw new InvalidDataException("Отказ от очистки небезопасного пути кэша.");
            var stale = Path.Combine(cacheRoot, "stale-" + Process.GetCurrentProcess().Id + "-" + DateTime.UtcNow.Ticks);
            Directory.Move(versionRoot, stale);
            SafeDeleteCacheEntry(stale, cacheRoot);
        }

        private static void SafeDeleteCacheEntry(string directory, string cacheRoot)
        {
            // Tries deletion 4 times, 180 ms apart. After that it schedules every file, then every
            // directory, then the root itself for deletion at restart, ignoring MoveFileEx
            // results.
            if (!IsSafeCacheTemporary(directory, cacheRoot)) return;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    if (Directory.Exists(directory)) Directory.Delete(directory, true);
                    return;
                }
                catch { Thread.Sleep(180); }
            }
            try
            {
                foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                    MoveFileEx(file, null, MoveFileDelayUntilReboot);
                var dirs = Directory.GetDirectories(directory, "*", SearchOption.AllDirectories);
                // Longest paths first places children before their parents, because a directory
                // can only be removed once it is empty.
                Array.Sort(dirs, (a, b) => b.Length.CompareTo(a.Length));
                foreach (var item in dirs)
                    MoveFileEx(item, null, MoveFileDelayUntilReboot);
                MoveFileEx(directory, null, MoveFileDelayUntilReboot);
            }
            catch { }
        }

        /// <summary>
        /// Deletes the file, or if that throws, schedules it for deletion at restart. Both failures
        /// are ignored.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                try { MoveFileEx(path, null, MoveFileDelayUntilReboot); } catch { }
            }
        }

        /// <summary>
        /// Only the per-directory work is guarded; an error listing root propagates to Run before
        /// the try block begins.
        /// </summary>
        private static void CleanupStale(string root)
        {
            foreach (var directory in Directory.GetDirectories(root, "session-*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    if (Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddHours(-12)) SafeDelete(directory, root);
                }
                catch { }
            }
        }

        private static bool IsSafeSession(string directory, string root)
        {
            // A trailing separator is appended so a sibling such as ARKLive2 does not pass as a
            // prefix match for ARKLive. Unlike IsDirectChild, any depth under root is allowed, but
            // the last name must start with "session-".
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            return fullDirectory.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(fullDirectory).StartsWith("session-", StringComparison.Ordinal);
        }

        /// <summary>
        /// Same retry-then-schedule sequence as SafeDeleteCacheEntry, guarded by IsSafeSession
        /// instead.
        /// </summary>
        private static void SafeDelete(string directory, string root)
        {
            if (!IsSafeSession(directory, root)) return;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    if (Directory.Exists(directory)) Directory.Delete(directory, true);
                    return;
                }
                catch { Thread.Sleep(180); }
            }
            try
            {
                foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories)) MoveFileEx(file, null, MoveFileDelayUntilReboot);
                var dirs = Directory.GetDirectories(directory, "*", SearchOption.AllDirectories);
                Array.Sort(dirs, (a, b) => b.Length.CompareTo(a.Length));
                foreach (var item in dirs) MoveFileEx(item, null, MoveFileDelayUntilReboot);
                MoveFileEx(directory, null, MoveFileDelayUntilReboot);
            }
            catch { }
        }
    }
}
