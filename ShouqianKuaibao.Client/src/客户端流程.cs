/*
 * Coordinates a point-of-sale client's device workflows without letting concurrent callers or
 * stale state collide. It covers per-device sharing of one in-flight request, cancellable waits
 * for a WCF lock, fetching a device control QR address with a fallback path, paging a user list
 * with strict ordering, and tracking which WeChat identity is logged in. Most paths re-check a
 * caller-supplied "still current" delegate or token after each await, so a device switch or
 * shutdown drops the result instead of applying it. Session identity changes cancel a shared token
 * so work tied to a snapshot stops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace 收钱快报
{
    /// <summary>
    /// Lets concurrent callers for the same device share one running operation; the first caller
    /// starts it, and later callers await the same TaskCompletionSource until it finishes.
    /// </summary>
    internal static class 运维取票协调<T>
    {
        private static readonly object 同步锁 = new object();
        private static readonly Dictionary<string, TaskCompletionSource<T>> 在途 =
            new Dictionary<string, TaskCompletionSource<T>>(
                StringComparer.Ordinal);

        /// <summary>
        /// Cancelling `stopping` only abandons this caller's wait. The shared operation keeps
        /// running for the other waiters and is not cancelled.
        /// </summary>
        internal static Task<T> 执行(string device,
            Func<Task<T>> operation,
            CancellationToken stopping)
        {
            stopping.ThrowIfCancellationRequested();
            TaskCompletionSource<T> source;
            bool owner = false;
            lock (同步锁)
            {
                if (!在途.TryGetValue(device, out source))
                {
                    source = new TaskCompletionSource<T>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    在途.Add(device, source);
                    owner = true;
                }
            }
            // Only the caller that inserted the entry starts the operation, so two calls for one
            // device run `operation` once.
            if (owner) _ = 运行(device, source, operation);
            return 等待(source.Task, stopping);
        }

        private static async Task 运行(string device,
            TaskCompletionSource<T> source,
            Func<Task<T>> operation)
        {
            T result = default;
            Exception failure = null;
            try
            {
                result = await operation().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                failure = error;
            }
            finally
            {
                // The entry is removed before the source completes, so a caller that arrives after
                // completion starts a fresh run instead of getting a stale result. The identity
                // check stops a newer entry for the same key from being removed.
                lock (同步锁)
                {
                    TaskCompletionSource<T> current;
                    if (在途.TryGetValue(device, out current) && current == source)
                        在途.Remove(device);
                }
            }
            if (failure is OperationCanceledException) source.TrySetCanceled();
            else if (failure != null)
            {
                source.TrySetException(failure);
                // Reading Exception marks the fault as observed, so a failure with no remaining
                // waiters is not reported as an unobserved task exception.
                _ = source.Task.Exception;
            }
            else source.TrySetResult(result);
        }

        private static async Task<T> 等待(
            Task<T> task, CancellationToken stopping)
        {
            var canceled = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            using (stopping.Register(() => canceled.TrySetResult(true)))
            {
                await Task.WhenAny(task, canceled.Task).ConfigureAwait(false);
                // Checked after WhenAny, so if the task finished but cancellation was also
                // requested, the caller gets cancellation rather than the result.
                stopping.ThrowIfCancellationRequested();
                return await task.ConfigureAwait(false);
            }
        }
    }

    internal static class Wcf取消边界
    {
        /// <summary>
        /// Polls Monitor.TryEnter in 50 ms slices so that waiting for the gate can be cancelled.
        /// Once `operation` starts it runs to completion under the lock, and the token is not
        /// passed to it.
        /// </summary>
        internal static T 执行<T>(object gate, CancellationToken cancellation, Func<T> operation)
        {
            cancellation.ThrowIfCancellationRequested();
            while (!Monitor.TryEnter(gate, 50)) cancellation.ThrowIfCancellationRequested();
            try { cancellation.ThrowIfCancellationRequested(); return operation(); }
            finally { Monitor.Exit(gate); }
        }
    }

    internal static class 手机控制安装出码
    {
        /// <summary>
        /// Registration is best effort: its exceptions are swallowed, and the login result is
        /// returned whether or not registration succeeded. Registration is skipped when login
        /// returns null.
        /// </summary>
        internal static T 登录并登记<T>(Func<T> login, Action register) where T : class
        {
            var result = login();
            if (result != null)
            {
                try { register(); }
                catch (Exception) { }
            }
            return result;
        }

        /// <summary>
        /// Hashes a newline-joined string with SHA-256 and returns Base64: a fixed prefix, the mode
        /// word, issuedAt written with invariant culture, then the nonce. Both sides must build the
        /// fields in exactly this order and format to get the same challenge.
        /// </summary>
        internal static string 创建签名挑战(bool desktop, long issuedAt, string nonce)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "sqbb-installation-code-v1\n" + (desktop ? "desktop" : "control") + "\n" +
                    issuedAt.ToString(CultureInfo.InvariantCulture) + "\n" + nonce)));
            }
        }

        /// <summary>
        /// Re-checks cancellation and the `current` delegate around every step. If the first issue
        /// returns null, it restores the session once and retries once; a failed restore or a
        /// changed state yields null.
        /// </summary>
        internal static string 使用设备会话(Func<bool> current, Func<string> issue,
            Func<bool> restore, CancellationToken stopping)
        {
            if (stopping.IsCancellationRequested || !current()) return null;
            var first = issue();
            if (stopping.IsCancellationRequested || !current()) return null;
            if (first != null) return first;
            if (!restore() || stopping.IsCancellationRequested || !current()) return null;
            return issue();
        }

        /// <summary>
        /// Tries the trusted path for at most 8 seconds, then the HTTP fallback. The device must
        /// still be current after each stage, otherwise OperationCanceledException is thrown and a
        /// late address is discarded.
        /// </summary>
        internal static async Task<string> 获取(string device,
            Func<string> currentDevice, Func<CancellationToken, string> trusted,
            Func<CancellationToken, Task<string>> fallback,
            CancellationToken stopping)
        {
            stopping.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(device) || currentDevice() != device)
                throw new OperationCanceledException();
            string address = null;
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(stopping))
            using (var diagnostic = 微信扫码登录诊断.开始请求("CreateInstallationControlCode"))
            {
                // The linked source fires on either the 8-second limit or `stopping`, and that
                // also ends the Delay task that WhenAny races against.
                limit.CancelAfter(TimeSpan.FromSeconds(8));
                var token = limit.Token;
                var request = Task.Run(() => trusted(token), token);
                try
                {
                    if (await Task.WhenAny(
                        request, Task.Delay(Timeout.Infinite, token)
                    ).ConfigureAwait(false) == request)
                    {
                        address = await request.ConfigureAwait(false);
                        diagnostic?.结果(地址有效(address) ? "取得有效二维码地址" : "未取得有效地址，转HTTP回退");
                    }
                    else
                    {
                        diagnostic?.结果("受信出码等待超时，转HTTP回退");
                        // The abandoned request may still fault later; this continuation observes
                        // that exception so it does not surface as unobserved.
                        request.ContinueWith(failed => { _ = failed.Exception; },
                            CancellationToken.None,
                            TaskContinuationOptions.OnlyOnFaulted,
                            TaskScheduler.Default);
                    }
                }
                catch (Exception error) { diagnostic?.失败(error); }
            }
            stopping.ThrowIfCancellationRequested();
            if (currentDevice() != device) throw new OperationCanceledException();
            if (地址有效(address)) return address;
            // The fallback gets only `stopping`, not the 8-second limit.
            address = await fallback(stopping).ConfigureAwait(false);
            stopping.ThrowIfCancellationRequested();
            if (currentDevice() != device) throw new OperationCanceledException();
            if (!地址有效(address)) throw new InvalidOperationException("暂时无法取得设备二维码。");
            return address;
        }

        /// <summary>
        /// Accepts only an absolute https address on the fixed host and path with the default port,
        /// no user info and no fragment. The query must be exactly `?token=` followed by 16 to 128
        /// letters, digits, `_` or `-`. For example, `?token=abc` is rejected for being too short.
        /// </summary>
        private static bool 地址有效(string address)
        {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri) &&
                uri.Scheme == "https" && uri.Host == "mobile.payhub.example" && uri.IsDefaultPort &&
                uri.AbsolutePath == "/mobile/index.ashx" && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 &&
                Regex.IsMatch(uri.Query, "\\A\\?token=[A-Za-z0-9_-]{16,128}\\z");
        }
    }

    [DataContract(Namespace = @"urn:sqbb:agent-users:v1")]
    public sealed class AgentUserRow
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Maintainer { get; set; }
        [DataMember] public string Phone { get; set; }
        [DataMember] public string WeChat { get; set; }
        [DataMember] public string Referrer { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public string Accounts { get; set; }
        [DataMember] public string RemoteCode { get; set; }
        [DataMember] public DateTime Registered { get; set; }
        [DataMember] public DateTime Active { get; set; }
        [DataMember] public DateTime Expires { get; set; }
        [DataMember] public float Paid { get; set; }
        [DataMember] public float Revenue { get; set; }
        [DataMember] public int TransferDays { get; set; }
        [DataMember] public int Version { get; set; }
        [DataMember] public long SystemVersion { get; set; }
        [DataMember] public int Membership { get; set; }
    }

    [DataContract(Namespace = @"urn:sqbb:agent-users:v1")]
    public sealed class AgentUserPage
    {
        /// <summary>
        /// Upper bound that the sync loop enforces on rows per page.
        /// </summary>
        public const int PageSize = 200;
        [DataMember] public string OwnerId { get; set; }
        [DataMember] public AgentUserRow[] Rows { get; set; }
        [DataMember] public bool HasMore { get; set; }
        [DataMember] public DateTime NextRegistered { get; set; }
        [DataMember] public string NextId { get; set; }
    }

    public static class 用户列表同步流程
    {
        /// <summary>
        /// Keyset paging in descending (Registered, Id) order, starting from a default cursor. Each
        /// page is validated fully before `保存` sees it, so a bad page throws without saving any of
        /// its rows. Returns the total rows saved, or 0 when the first page is empty with HasMore
        /// false.
        /// </summary>
        public static int 执行(Func<DateTime, string, AgentUserPage> 读取,
            Action<AgentUserRow[]> 保存, Action<int> 已保存, Func<bool> 当前有效)
        {
            string afterId = null, owner = null;
            DateTime afterTime = default(DateTime);
            int total = 0;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (true)
            {
                检查有效(当前有效);
                var page = 读取(afterTime, afterId);
                检查有效(当前有效);
                if (page == null || page.Rows == null || string.IsNullOrWhiteSpace(page.OwnerId))
                    throw new IOException("用户列表未返回有效结果，请重新刷新。");
                // Every page must report the same owner as the first one.
                if (owner != null && owner != page.OwnerId) throw new IOException("推荐归属发生变化，请重新刷新。");
                owner = page.OwnerId;
                if (page.Rows.Length > AgentUserPage.PageSize || (page.HasMore && page.Rows.Length == 0))
                    throw new IOException("用户列表分页结果不完整。");
                // Seeding from the cursor makes the first row of a later page prove it lies after
                // the previous page's last row. On the first page previousId is null, so the first
                // row is not compared.
                var previousTime = afterTime; string previousId = afterId;
                foreach (var row in page.Rows)
                {
                    if (row == null || string.IsNullOrWhiteSpace(row.Id))
                        throw new IOException("用户列表包含无效设备标识，请检查服务端资料。");
                    // Rejects an Id repeated anywhere in the run, and any row that is not strictly
                    // after its predecessor. With a predecessor at (10:00, "b"), a row at (10:00,
                    // "a") passes, but (10:00, "c") or (11:00, anything) throws.
                    if (!seen.Add(row.Id) || (previousId != null &&
                        !在后方(row.Registered, row.Id, previousTime, previousId)))
                        throw new IOException("用户列表分页顺序异常，请重新刷新。");
                    previousTime = row.Registered; previousId = row.Id;
                }
                // The server's next cursor must equal the last row checked; that row is exactly
                // what the next request starts after.
                if (page.HasMore && (page.NextId != previousId || page.NextRegistered != previousTime))
                    throw new IOException("用户列表分页位置未确认。");
                // Checked again just before saving, because the validation above may span a device
                // switch.
                检查有效(当前有效);
                保存(page.Rows);
                total += page.Rows.Length;
                if (已保存 != null) 已保存(total);
                if (!page.HasMore) return total;
                afterId = page.NextId;
                afterTime = page.NextRegistered;
            }
        }

        /// <summary>
        /// True when the row sorts after the previous one in descending order: an earlier time, or
        /// the same time with an ordinally smaller Id.
        /// </summary>
        internal static bool 在后方(DateTime time, string id,
            DateTime previousTime, string previousId)
        {
            return time < previousTime || (time == previousTime &&
                string.CompareOrdinal(id, previousId) < 0);
        }

        public static void 检查有效(Func<bool> current)
        {
            if (!current()) throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Tracks the device and its logged-in WeChat identity. `generation` orders restores so that
    /// only the latest one applies its result. `identityGeneration` plus `identityLifetime` mark
    /// each identity period; snapshots capture both, and the token is cancelled when the period
    /// ends.
    /// </summary>
    public sealed class 微信扫码账号会话
    {
        private readonly object gate = new object();
        private string deviceId;
        private string openId;
        private long generation;
        private long identityGeneration;
        private CancellationTokenSource identityLifetime =
            new CancellationTokenSource();

        public string OpenId { get { lock (gate) return openId; } }

        /// <summary>
        /// Switching to a different device clears the identity and invalidates both pending
        /// restores and existing snapshots. Setting the same device is a no-op. The old token is
        /// cancelled outside the lock, so its callbacks never run while `gate` is held.
        /// </summary>
        public void 设置设备(string device)
        {
            CancellationTokenSource expired;
            lock (gate)
            {
                if (deviceId == device) return;
                deviceId = device;
                openId = null;
                generation++;
                identityGeneration++;
                expired = identityLifetime;
                identityLifetime = new CancellationTokenSource();
            }
            expired.Cancel();
            expired.Dispose();
        }

        public bool 已登录(string device)
        {
            lock (gate) return !string.IsNullOrWhiteSpace(device) && deviceId == device &&
                !string.IsNullOrWhiteSpace(openId);
        }

        /// <summary>
        /// Takes a generation ticket before reading and awaits `read` outside the lock. If another
        /// restore or a device change happened meanwhile, the result is dropped and false is
        /// returned.
        /// </summary>
        public async Task<bool> 恢复(string device,
            Func<string, CancellationToken, Task<string>> read,
            CancellationToken cancellation)
        {
            long current;
            lock (gate)
            {
                if (string.IsNullOrWhiteSpace(device) || device != deviceId) return false;
                current = ++generation;
            }
            var identity = await read(device, cancellation).ConfigureAwait(false);
            CancellationTokenSource previous = null;
            bool loggedIn;
            lock (gate)
            {
                cancellation.ThrowIfCancellationRequested();
                if (current != generation || deviceId != device) return false;
                // A blank identity counts as logged out.
                var next = string.IsNullOrWhiteSpace(identity) ? null : identity;
                // Only a real change of identity ends the current period. Re-reading the same
                // openId keeps existing snapshots valid and their token uncancelled.
                if (openId != next)
                {
                    identityGeneration++;
                    previous = identityLifetime;
                    identityLifetime = new CancellationTokenSource();
                }
                openId = next;
                loggedIn = openId != null;
            }
            if (previous != null)
            {
                previous.Cancel();
                previous.Dispose();
            }
            return loggedIn;
        }

        public 微信账号快照 捕获(string device)
        {
            lock (gate)
            {
                // Calls 已登录 while already holding `gate`; Monitor allows this because it is
                // re-entrant. Returns null when this device is not logged in.
                return 已登录(device) ? new 微信账号快照(
                    deviceId, openId, identityGeneration, identityLifetime.Token) : null;
            }
        }

        public bool 仍有效(微信账号快照 snapshot)
        {
            lock (gate)
            {
                // A snapshot stays valid only if the device, the openId and the identity
                // generation all still match.
                return snapshot != null && snapshot.DeviceId == deviceId &&
                    snapshot.OpenId == openId && snapshot.Generation == identityGeneration;
            }
        }
    }

    /// <summary>
    /// Immutable view of one identity period. Its Cancellation token is cancelled when that period
    /// ends through a device switch or an identity change.
    /// </summary>
    public sealed class 微信账号快照
    {
        public string DeviceId { get; }
        public string OpenId { get; }
        internal long Generation { get; }
        public CancellationToken Cancellation { get; }

        internal 微信账号快照(string device, string identity, long generation,
            CancellationToken cancellation)
        {
            DeviceId = device;
            OpenId = identity;
            Generation = generation;
            Cancellation = cancellation;
        }
    }

    public static class 微信账号后台复核
    {
        /// <summary>
        /// Hands `trigger` a callback that returns true when no check is needed. Otherwise it
        /// restores, then returns true if checking stopped being needed, or else whatever
        /// `refreshed` reports.
        /// </summary>
        public static Task 按通知运行(消息同步触发器 trigger,
            Func<bool> shouldCheck,
            Func<CancellationToken, Task<bool>> restore,
            Func<Task<bool>> refreshed,
            Action<Exception> failed,
            CancellationToken cancellation,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            return trigger.运行(async token =>
            {
                if (!shouldCheck()) return true;
                await restore(token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                return !shouldCheck() || await refreshed().ConfigureAwait(false);
            }, failed, cancellation, delay);
        }

        /// <summary>
        /// Checks once a minute until cancelled. The boolean returned by `restore` is ignored, and
        /// `refreshed` runs only if a check is still needed after the restore.
        /// </summary>
        public static async Task 运行(Func<bool> shouldCheck,
            Func<CancellationToken, Task<bool>> restore,
            Action refreshed, Action<Exception> failed,
            CancellationToken cancellation,
            Func<TimeSpan, CancellationToken,
                Task> delay = null)
        {
            // `delay` lets the wait be replaced; when it is null, Task.Delay is used.
            Func<TimeSpan, CancellationToken,
                Task> wait = delay ?? Task.Delay;
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    await wait(TimeSpan.FromMinutes(1), cancellation);
                    cancellation.ThrowIfCancellationRequested();
                    if (!shouldCheck()) continue;
                    await restore(cancellation);
                    cancellation.ThrowIfCancellationRequested();
                    if (shouldCheck()) refreshed();
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception error)
                {
                    // An exception thrown by `failed` is swallowed so that it cannot stop the
                    // loop.
                    try { failed(error); } catch (Exception) { }
                }
            }
        }
    }

    /// <summary>
    /// Shop and WeChat profile fields, all held as plain settable strings with no validation and no
    /// contract attributes.
    /// </summary>
    public sealed class 服务端店铺资料
    {
        public string deviceId { get; set; }
        public string openId { get; set; }
        public string shopName { get; set; }
        public string deviceAutoName { get; set; }
        public string avatarUrl { get; set; }
        public string originalNickname { get; set; }
        public string wechatNickname { get; set; }
        public string wechatAvatar { get; set; }
        public string confirmation { get; set; }
    }
}
