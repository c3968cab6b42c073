using System;

namespace 收钱快报
{
    /// <summary>
    /// Coalesces concurrent requests per device key. The first caller runs the operation, and later
    /// callers share its result until it completes.
    /// </summary>
    internal static class 运维取票协调<T>
    {
        private static readonly object 同步锁 = new object();
        private static readonly System.Collections.Generic.Dictionary<string, System.Threading.Tasks.TaskCompletionSource<T>> 在途 =
            new System.Collections.Generic.Dictionary<string, System.Threading.Tasks.TaskCompletionSource<T>>(
                System.StringComparer.Ordinal);

        internal static System.Threading.Tasks.Task<T> 执行(string device,
            Func<System.Threading.Tasks.Task<T>> operation,
            System.Threading.CancellationToken stopping)
        {
            stopping.ThrowIfCancellationRequested();
            System.Threading.Tasks.TaskCompletionSource<T> source;
            bool owner = false;
            lock (同步锁)
            {
                if (!在途.TryGetValue(device, out source))
                {
                    // RunContinuationsAsynchronously stops waiters' continuations from running
                    // inline inside TrySet*, which would otherwise execute them on the owner's
                    // thread.
                    source = new System.Threading.Tasks.TaskCompletionSource<T>(
                        System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                    在途.Add(device, source);
                    owner = true;
                }
            }
            // The operation is started outside the lock and without awaiting it. Its failures
            // reach waiters through the source, so nothing is lost by discarding this task.
            if (owner) _ = 运行(device, source, operation);
            return 等待(source.Task, stopping);
        }

        private static async System.Threading.Tasks.Task 运行(string device,
            System.Threading.Tasks.TaskCompletionSource<T> source,
            Func<System.Threading.Tasks.Task<T>> operation)
        {
            T result = default;
            System.Exception failure = null;
            try
            {
                result = await operation().ConfigureAwait(false);
            }
            catch (System.Exception error)
            {
                failure = error;
            }
            finally
            {
                // The entry is removed before the source completes. A caller that arrives after
                // completion then starts a fresh operation instead of joining a finished one.
                lock (同步锁)
                {
                    System.Threading.Tasks.TaskCompletionSource<T> current;
                    // Only the entry this call added is removed: if a later caller for the same
                    // device already holds a new source under the key, that entry stays in place.
                    if (在途.TryGetValue(device, out current) && current == source)
                        在途.Remove(device);
                }
            }
            // A cancelled operation cancels the shared task for every caller waiting on it, not
            // just the one that started it.
            if (failure is System.OperationCanceledException) source.TrySetCanceled();
            else if (failure != null)
            {
                source.TrySetException(failure);
                // Reading Exception marks the fault as observed, so a failure nobody awaited does
                // not surface as an unobserved task exception.
                _ = source.Task.Exception;
            }
            else source.TrySetResult(result);
        }

        /// <summary>
        /// Lets one caller stop waiting without cancelling the shared operation that other callers
        /// still depend on.
        /// </summary>
        private static async System.Threading.Tasks.Task<T> 等待(
            System.Threading.Tasks.Task<T> task, System.Threading.CancellationToken stopping)
        {
            var canceled = new System.Threading.Tasks.TaskCompletionSource<bool>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            using (stopping.Register(() => canceled.TrySetResult(true)))
            {
                await System.Threading.Tasks.Task.WhenAny(task, canceled.Task).ConfigureAwait(false);
                // When both tasks finish together, cancellation takes precedence over the result.
                stopping.ThrowIfCancellationRequested();
                return await task.ConfigureAwait(false);
            }
        }
    }

    internal static class Wcf取消边界
    {
        /// <summary>
        /// Acquires the gate by polling in 50 ms slices so a cancelled caller stops queueing behind
        /// a long WCF call. Cancellation is checked again once the lock is held, before running.
        /// </summary>
        internal static T 执行<T>(object gate, System.Threading.CancellationToken cancellation, Func<T> operation)
        {
            cancellation.ThrowIfCancellationRequested();
            while (!System.Threading.Monitor.TryEnter(gate, 50)) cancellation.ThrowIfCancellationRequested();
            try { cancellation.ThrowIfCancellationRequested(); return operation(); }
            finally { System.Threading.Monitor.Exit(gate); }
        }
    }

    internal static class 手机控制安装出码
    {
        /// <summary>
        /// Registration is best-effort: its exceptions are swallowed, and the login result is
        /// returned whether or not registration succeeded. It runs only when login returned
        /// non-null.
        /// </summary>
        internal static T 登录并登记<T>(Func<T> login, Action register) where T : class
        {
            var result = login();
            if (result != null)
            {
                try { register(); }
                catch (System.Exception) { }
            }
            return result;
        }

        /// <summary>
        /// Newline-separated fields with a fixed version prefix. Changing the order, separators or
        /// prefix alters the hash, so the peer that checks it must build the same string.
        /// </summary>
        internal static string 创建签名挑战(bool desktop, long issuedAt, string nonce)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return System.Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    "sqbb-installation-code-v1\n" + (desktop ? "desktop" : "control") + "\n" +
                    issuedAt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + nonce)));
            }
        }

        /// <summary>
        /// Tries to issue once. Only if that returns null does it restore the session and retry,
        /// and it does so once. The session is rechecked after each remote step, so a device switch
        /// or cancellation mid-way yields null rather than a result for a stale device.
        /// </summary>
        internal static string 使用设备会话(Func<bool> current, Func<string> issue,
            Func<bool> restore, System.Threading.CancellationToken stopping)
        {
            if (stopping.IsCancellationRequested || !current()) return null;
            var first = issue();
            if (stopping.IsCancellationRequested || !current()) return null;
            if (first != null) return first;
            if (!restore() || stopping.IsCancellationRequested || !current()) return null;
            return issue();
        }

        /// <summary>
        /// Tries the trusted path for up to 8 s, then falls back. Results are dropped, with
        /// OperationCanceledException, if the current device changed meanwhile.
        /// </summary>
        internal static async System.Threading.Tasks.Task<string> 获取(string device,
            Func<string> currentDevice, Func<System.Threading.CancellationToken, string> trusted,
            Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> fallback,
            System.Threading.CancellationToken stopping)
        {
            stopping.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(device) || currentDevice() != device)
                throw new System.OperationCanceledException();
            string address = null;
            using (var limit = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(stopping))
            using (var diagnostic = 微信扫码登录诊断.开始请求("CreateInstallationControlCode"))
            {
                limit.CancelAfter(System.TimeSpan.FromSeconds(8));
                var token = limit.Token;
                // Task.Run keeps a blocking trusted call from holding up the timeout. WhenAny
                // below returns on timeout even if the call ignores the token.
                var request = System.Threading.Tasks.Task.Run(() => trusted(token), token);
                try
                {
                    if (await System.Threading.Tasks.Task.WhenAny(
                        request, System.Threading.Tasks.Task.Delay(System.Threading.Timeout.Infinite, token)
                    ).ConfigureAwait(false) == request)
                    {
                        address = await request.ConfigureAwait(false);
                        diagnostic?.结果(地址有效(address) ? "取得有效二维码地址" : "未取得有效地址，转HTTP回退");
                    }
                    else
                    {
                        diagnostic?.结果("受信出码等待超时，转HTTP回退");
                        // The abandoned request keeps running. This continuation observes its
                        // eventual fault so it is not reported as unobserved.
                        request.ContinueWith(failed => { _ = failed.Exception; },
                            System.Threading.CancellationToken.None,
                            System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted,
                            System.Threading.Tasks.TaskScheduler.Default);
                    }
                }
                catch (System.Exception error) { diagnostic?.失败(error); }
            }
            stopping.ThrowIfCancellationRequested();
            if (currentDevice() != device) throw new System.OperationCanceledException();
            if (地址有效(address)) return address;
            address = await fallback(stopping).ConfigureAwait(false);
            stopping.ThrowIfCancellationRequested();
            if (currentDevice() != device) throw new System.OperationCanceledException();
            if (!地址有效(address)) throw new System.InvalidOperationException("暂时无法取得设备二维码。");
            return address;
        }

        /// <summary>
        /// Accepts only an https address on the exact host and default port, with the exact path,
        /// no user info or fragment, and a query that is solely token= followed by 16 to 128
        /// URL-safe characters. For example, "?token=abc" is rejected because it has fewer than 16
        /// characters.
        /// </summary>
        private static bool 地址有效(string address)
        {
            System.Uri uri;
            return System.Uri.TryCreate(address, System.UriKind.Absolute, out uri) &&
                uri.Scheme == "https" && uri.Host == "mobile.payhub.example" && uri.IsDefaultPort &&
                uri.AbsolutePath == "/mobile/index.ashx" && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 &&
                System.Text.RegularExpressions.Regex.IsMatch(uri.Query, "\\A\\?token=[A-Za-z0-9_-]{16,128}\\z");
        }
    }

    [System.Runtime.Serialization.DataContract(Namespace = @"urn:sqbb:agent-users:v1")]
    public sealed class AgentUserRow
    {
        [System.Runtime.Serialization.DataMember] public string Id { get; set; }
        [System.Runtime.Serialization.DataMember] public string Name { get; set; }
        [System.Runtime.Serialization.DataMember] public string Maintainer { get; set; }
        [System.Runtime.Serialization.DataMember] public string Phone { get; set; }
        [System.Runtime.Serialization.DataMember] public string WeChat { get; set; }
        [System.Runtime.Serialization.DataMember] public string Referrer { get; set; }
        [System.Runtime.Serialization.DataMember] public string Status { get; set; }
        [System.Runtime.Serialization.DataMember] public string Accounts { get; set; }
        [System.Runtime.Serialization.DataMember] public string RemoteCode { get; set; }
        [System.Runtime.Serialization.DataMember] public System.DateTime Registered { get; set; }
        [System.Runtime.Serialization.DataMember] public System.DateTime Active { get; set; }
        [System.Runtime.Serialization.DataMember] public System.DateTime Expires { get; set; }
        [System.Runtime.Serialization.DataMember] public float Paid { get; set; }
        [System.Runtime.Serialization.DataMember] public float Revenue { get; set; }
        [System.Runtime.Serialization.DataMember] public int TransferDays { get; set; }
        [System.Runtime.Serialization.DataMember] public int Version { get; set; }
        [System.Runtime.Serialization.DataMember] public long SystemVersion { get; set; }
        [System.Runtime.Serialization.DataMember] public int Membership { get; set; }
    }

    [System.Runtime.Serialization.DataContract(Namespace = @"urn:sqbb:agent-users:v1")]
    public sealed class AgentUserPage
    {
        /// <summary>
        /// Upper bound on rows per page. A larger page is rejected as malformed.
        /// </summary>
        public const int PageSize = 200;
        [System.Runtime.Serialization.DataMember] public string OwnerId { get; set; }
        [System.Runtime.Serialization.DataMember] public AgentUserRow[] Rows { get; set; }
        [System.Runtime.Serialization.DataMember] public bool HasMore { get; set; }
        [System.Runtime.Serialization.DataMember] public System.DateTime NextRegistered { get; set; }
        [System.Runtime.Serialization.DataMember] public string NextId { get; set; }
    }

    public static class 用户列表同步流程
    {
        /// <summary>
        /// Keyset pagination on (Registered, Id), newest first. Every page must keep the same
        /// owner, contain no duplicate or out-of-order ids, and report a next cursor equal to its
        /// own last row. Otherwise the sync aborts before that page is saved.
        /// </summary>
        public static int 执行(Func<System.DateTime, string, AgentUserPage> 读取,
            Action<AgentUserRow[]> 保存, Action<int> 已保存, Func<bool> 当前有效)
        {
            string afterId = null, owner = null;
            System.DateTime afterTime = default(System.DateTime);
            int total = 0;
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            while (true)
            {
                检查有效(当前有效);
                var page = 读取(afterTime, afterId);
                检查有效(当前有效);
                if (page == null || page.Rows == null || string.IsNullOrWhiteSpace(page.OwnerId))
                    throw new System.IO.IOException("用户列表未返回有效结果，请重新刷新。");
                if (owner != null && owner != page.OwnerId) throw new System.IO.IOException("推荐归属发生变化，请重新刷新。");
                owner = page.OwnerId;
                // A page that claims more rows but is empty would loop forever on the same cursor.
                if (page.Rows.Length > AgentUserPage.PageSize || (page.HasMore && page.Rows.Length == 0))
                    throw new System.IO.IOException("用户列表分页结果不完整。");
                var previousTime = afterTime; string previousId = afterId;
                foreach (var row in page.Rows)
                {
                    if (row == null || string.IsNullOrWhiteSpace(row.Id))
                        throw new System.IO.IOException("用户列表包含无效设备标识，请检查服务端资料。");
                    // The first row of a later page is compared with the previous cursor, so
                    // ordering is enforced across page boundaries as well as within a page.
                    if (!seen.Add(row.Id) || (previousId != null &&
                        !在后方(row.Registered, row.Id, previousTime, previousId)))
                        throw new System.IO.IOException("用户列表分页顺序异常，请重新刷新。");
                    previousTime = row.Registered; previousId = row.Id;
                }
                if (page.HasMore && (page.NextId != previousId || page.NextRegistered != previousTime))
                    throw new System.IO.IOException("用户列表分页位置未确认。");
                // Validity is rechecked right before saving, so rows are not written after the
                // session has changed.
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
        /// True when the row sorts strictly after the previous one in descending order. Equal times
        /// are broken by ordinal id, also descending, so an identical (time, id) pair fails.
        /// </summary>
        internal static bool 在后方(System.DateTime time, string id,
            System.DateTime previousTime, string previousId)
        {
            return time < previousTime || (time == previousTime &&
                string.CompareOrdinal(id, previousId) < 0);
        }

        public static void 检查有效(Func<bool> current)
        {
            if (!current()) throw new System.OperationCanceledException();
        }
    }

    /// <summary>
    /// generation rises on every restore and device change so that only the latest in-flight
    /// restore can commit. identityGeneration and identityLifetime change only when the device or
    /// openId actually changes, which cancels work tied to the old identity.
    /// </summary>
    public sealed class 微信扫码账号会话
    {
        private readonly object gate = new object();
        private string deviceId;
        private string openId;
        private long generation;
        private long identityGeneration;
        private System.Threading.CancellationTokenSource identityLifetime =
            new System.Threading.CancellationTokenSource();

        public string OpenId { get { lock (gate) return openId; } }

        public void 设置设备(string device)
        {
            System.Threading.CancellationTokenSource expired;
            lock (gate)
            {
                if (deviceId == device) return;
                deviceId = device;
                openId = null;
                generation++;
                identityGeneration++;
                expired = identityLifetime;
                identityLifetime = new System.Threading.CancellationTokenSource();
            }
            // Cancel and dispose run outside the lock so callbacks registered on the token cannot
            // run while the gate is held.
            expired.Cancel();
            expired.Dispose();
        }

        public bool 已登录(string device)
        {
            lock (gate) return !string.IsNullOrWhiteSpace(device) && deviceId == device &&
                !string.IsNullOrWhiteSpace(openId);
        }

        public async System.Threading.Tasks.Task<bool> 恢复(string device,
            Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> read,
            System.Threading.CancellationToken cancellation)
        {
            long current;
            lock (gate)
            {
                if (string.IsNullOrWhiteSpace(device) || device != deviceId) return false;
                // Claims a generation before the await. A newer restore or device change makes
                // this one's result stale, and it is discarded at the check below.
                current = ++generation;
            }
            var identity = await read(device, cancellation).ConfigureAwait(false);
            System.Threading.CancellationTokenSource previous = null;
            bool loggedIn;
            lock (gate)
            {
                cancellation.ThrowIfCancellationRequested();
                if (current != generation || deviceId != device) return false;
                // Blank identities are normalised to null so that "" and null do not count as an
                // identity change.
                var next = string.IsNullOrWhiteSpace(identity) ? null : identity;
                if (openId != next)
                {
                    identityGeneration++;
                    previous = identityLifetime;
                    identityLifetime = new System.Threading.CancellationTokenSource();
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
                // The snapshot carries the lifetime token, which is cancelled once this identity
                // is replaced.
                return 已登录(device) ? new 微信账号快照(
                    deviceId, openId, identityGeneration, identityLifetime.Token) : null;
            }
        }

        public bool 仍有效(微信账号快照 snapshot)
        {
            lock (gate)
            {
                return snapshot != null && snapshot.DeviceId == deviceId &&
                    snapshot.OpenId == openId && snapshot.Generation == identityGeneration;
            }
        }
    }

    public sealed class 微信账号快照
    {
        public string DeviceId { get; }
        public string OpenId { get; }
        internal long Generation { get; }
        public System.Threading.CancellationToken Cancellation { get; }

        internal 微信账号快照(string device, string identity, long generation,
            System.Threading.CancellationToken cancellation)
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
        /// Runs the restore-and-verify step on each trigger notification. The step returns true
        /// once no check is needed or the refresh is confirmed.
        /// </summary>
        public static System.Threading.Tasks.Task 按通知运行(消息同步触发器 trigger,
            Func<bool> shouldCheck,
            Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>> restore,
            Func<System.Threading.Tasks.Task<bool>> refreshed,
            Action<System.Exception> failed,
            System.Threading.CancellationToken cancellation,
            Func<System.TimeSpan, System.Threading.CancellationToken, System.Threading.Tasks.Task> delay = null)
        {
            return trigger.运行(async token =>
            {
                if (!shouldCheck()) return true;
                await restore(token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                return !shouldCheck() || await refreshed().ConfigureAwait(false);
            }, failed, cancellation, delay);
        }

        public static async System.Threading.Tasks.Task 运行(Func<bool> shouldCheck,
            Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>> restore,
            Action refreshed, Action<System.Exception> failed,
            System.Threading.CancellationToken cancellation,
            Func<System.TimeSpan, System.Threading.CancellationToken,
                System.Threading.Tasks.Task> delay = null)
        {
            Func<System.TimeSpan, System.Threading.CancellationToken,
                System.Threading.Tasks.Task> wait = delay ?? System.Threading.Tasks.Task.Delay;
            // Rechecks once a minute. Failures go to the failed callback, whose own exceptions are
            // swallowed, and the loop continues. Only cancellation of the outer token ends it.
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    await wait(System.TimeSpan.FromMinutes(1), cancellation);
                    cancellation.ThrowIfCancellationRequested();
                    if (!shouldCheck()) continue;
                    await restore(cancellation);
                    cancellation.ThrowIfCancellationRequested();
                    if (shouldCheck()) refreshed();
                }
                catch (System.OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    break;
                }
                catch (System.Exception error)
                {
                    try { failed(error); } catch (System.Exception) { }
                }
            }
        }
    }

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
