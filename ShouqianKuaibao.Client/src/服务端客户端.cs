// 不在构建之内：这两个客户端需要缺少的服务端连接（服务引用、服务客户端、ServiceInvoke、在线服务、手机控制安装身份、MobileRelayLab）和服务器。
using System;

namespace 收钱快报
{
    /// <summary>
    /// Reads and completes installation-profile tasks for one device through signed requests,
    /// checking that the login still belongs to that device before, inside and after each service
    /// call.
    /// </summary>
    public static class 装机配置任务客户端
    {
        /// <summary>
        /// Walks the fault code and then each SubCode, returning false only when some level has
        /// both the identity-missing name and namespace; a non-fault exception leaves fault null,
        /// skips the loop and returns true.
        /// </summary>
        public static bool 应重试(System.Exception error)
        {
            var fault = error as System.ServiceModel.FaultException;
            for (var code = fault?.Code; code != null; code = code.SubCode)
                if (code.Name == "installation_identity_missing" &&
                    code.Namespace == "urn:sqbb:installation-profile")
                    return false;
            return true;
        }

        /// <summary>
        /// Sends the read operation with no receipt, so the signed challenge is built with a null
        /// receipt.
        /// </summary>
        public static string 读取(string device, System.Threading.CancellationToken stopping)
        {
            return 请求(device, "read", null, stopping);
        }

        /// <summary>
        /// The inner call maps a true completion to "ok" and false to null, and a null outcome
        /// makes 请求 throw IOException, so a refused completion surfaces as an exception rather than
        /// as false.
        /// </summary>
        public static bool 确认(string device, string receiptJson,
            System.Threading.CancellationToken stopping)
        {
            return 请求(device, "complete", receiptJson, stopping) == "ok";
        }

        /// <summary>
        /// The current check needs no cancellation, a logged-in service and the same device id; it
        /// runs before the call, before sending and after the reply, so a device switch at any
        /// point ends in OperationCanceledException instead of using another device's result.
        /// </summary>
        private static string 请求(string device, string operation, string receipt,
            System.Threading.CancellationToken stopping)
        {
            Func<bool> current = () => !stopping.IsCancellationRequested &&
                在线服务.已登陆 && 在线服务.id == device;
            if (!current()) throw new System.OperationCanceledException();
            var result = ServiceInvoke.InvokeThrowing(client =>
            {
                // Remembered so the finally block can restore it, which happens only while the
                // client is still Opened.
                var previous = client.InnerChannel.OperationTimeout;
                try
                {
                    // Caps the timeout for this call only and keeps a shorter one: 60 s becomes 8
                    // s, while 5 s stays 5 s.
                    if (previous > System.TimeSpan.FromSeconds(8))
                        client.InnerChannel.OperationTimeout = System.TimeSpan.FromSeconds(8);
                    // 使用设备会话 gets the device check, the signed request and a session-recovery
                    // callback; 手机控制安装出码Tests shows it retries once after recovery when the
                    // request yields null, and returns null if the device changed.
                    return 手机控制安装出码.使用设备会话(current, () =>
                    {
                        // Each attempt builds a fresh proof: Unix time in seconds, a 32-byte
                        // random nonce encoded as 44 Base64 characters, and a signature over a
                        // challenge binding operation, device, time, nonce and receipt.
                        var issuedAt = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        var nonceBytes = new byte[32];
                        string nonce, publicKey, proof;
                        using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
                            random.GetBytes(nonceBytes);
                        nonce = System.Convert.ToBase64String(nonceBytes);
                        publicKey = 手机控制安装身份.公钥(device);
                        proof = 手机控制安装身份.签名(device,
                            MobileRelayLab.InstallationProfileProof.Challenge(
                                operation, device, issuedAt, nonce, receipt));
                        // Rechecked after signing so the request is not sent for a device the user
                        // has already left.
                        if (!current()) throw new System.OperationCanceledException();
                        return operation == "read"
                            ? client.ReadInstallationProfileTasks(device, publicKey, issuedAt, nonce, proof)
                            : client.CompleteInstallationProfileTask(device, publicKey, issuedAt,
                                nonce, receipt, proof) ? "ok" : null;
                    }, () => 在线服务.恢复手机控制设备会话(client, device), stopping);
                }
                finally { if (client.State == System.ServiceModel.CommunicationState.Opened) client.InnerChannel.OperationTimeout = previous; }
            });
            // A reply that arrives after logout or a device switch is discarded as a cancellation.
            if (!current()) throw new System.OperationCanceledException();
            // IOException marks the unconfirmed request as retryable; 应重试 returns true for it.
            if (result == null) throw new System.IO.IOException("装机配置任务请求未确认，等待连接恢复后重试。");
            return result;
        }
    }

    /// <summary>
    /// Downloads a device's agent user list page by page through 用户列表同步流程, falling back to the
    /// legacy calls when the server rejects the paged action.
    /// </summary>
    public static class 用户列表同步客户端
    {
        public static int 同步(string device, Action<AgentUserRow[]> save,
            Action<int> progress, Func<bool> current)
        {
            try
            {
                // 执行 supplies the (time, id) cursor for each page; the closure restores the device
                // session on a session-required fault and repeats the same page request once.
                return 用户列表同步流程.执行((time, id) => 请求(device, current, client =>
                {
                    try { return client.GetAgentUsersPage(device, time, id); }
                    catch (System.ServiceModel.FaultException error) when (是会话过期(error))
                    {
                        // Rethrows the original fault when the sync is no longer current or the
                        // session cannot be restored; a fault from the single retry propagates.
                        if (!current() || !在线服务.恢复手机控制设备会话(client, device)) throw;
                        return client.GetAgentUsersPage(device, time, id);
                    }
                }), save, progress, current);
            }
            catch (System.ServiceModel.ActionNotSupportedException)
            {
                // ActionNotSupportedException means the paged action is unknown to the server, so
                // the whole sync restarts from the beginning on the legacy calls.
                return 同步旧接口(device, save, progress, current);
            }
        }

        /// <summary>
        /// Matches the session-required code at any depth of the SubCode chain, by both name and
        /// namespace.
        /// </summary>
        private static bool 是会话过期(System.ServiceModel.FaultException error)
        {
            for (var code = error.Code; code != null; code = code.SubCode)
                if (code.Name == "agent_users_session_required" &&
                    code.Namespace == "urn:sqbb:agent-users:v1") return true;
            return false;
        }

        /// <summary>
        /// Wraps one service read: validity is checked before, inside and after the call, the
        /// timeout is capped at 10 seconds and restored afterwards, an out failure is rethrown and
        /// a null result becomes IOException.
        /// </summary>
        private static T 请求<T>(string device, Func<bool> current,
            Func<服务客户端, T> read)
        {
            用户列表同步流程.检查有效(current);
            Exception failure;
            var result = ServiceInvoke.Invoke(client =>
            {
                用户列表同步流程.检查有效(current);
                var previous = client.InnerChannel.OperationTimeout;
                try
                {
                    if (previous > System.TimeSpan.FromSeconds(10))
                        client.InnerChannel.OperationTimeout = System.TimeSpan.FromSeconds(10);
                    return read(client);
                }
                finally { if (client.State == System.ServiceModel.CommunicationState.Opened) client.InnerChannel.OperationTimeout = previous; }
            }, out failure);
            // Runs before the failure is rethrown, so once the sync stops being current its
            // exception wins over the service error.
            用户列表同步流程.检查有效(current);
            if (failure != null) throw failure;
            if (result == null) throw new System.IO.IOException("用户列表请求未确认，请重试。");
            return result;
        }

        /// <summary>
        /// Legacy path: one 取用户们 call, then 取用户s pages walking backwards by 活跃日期, each page saved
        /// and counted before the next is requested.
        /// </summary>
        internal static int 同步旧接口(string device, Action<AgentUserRow[]> save,
            Action<int> progress, Func<bool> current)
        {
            int total = 0;
            // Remembers which client already had its session restored; a different client from
            // ServiceInvoke makes ensureSession restore again.
            服务客户端 validatedChannel = null;
            Action<服务客户端> ensureSession = client =>
            {
                if (validatedChannel == client) return;
                用户列表同步流程.检查有效(current);
                if (!在线服务.恢复手机控制设备会话(client, device))
                    throw new System.IO.IOException("用户列表登录会话未恢复，请重新刷新。");
                validatedChannel = client;
            };
            var first = 请求(device, current, client =>
            {
                ensureSession(client);
                return client.取用户们(device);
            });
            保存旧页(first, save, current);
            if (progress != null) progress(total += first.Length);
            // Starts unbounded so the first 取用户s page covers the newest activity dates.
            var cutoff = System.DateTime.MaxValue;
            while (true)
            {
                var page = 请求(device, current, client =>
                {
                    ensureSession(client);
                    return client.取用户s(device, cutoff);
                });
                保存旧页(page, save, current);
                if (progress != null) progress(total += page.Length);
                // A page of fewer than 1500 rows ends the walk and the running total of saved rows
                // is returned.
                if (page.Length < 1500) return total;
                // The next cutoff is the oldest date on this page; if it is not older than the
                // current cutoff the same page would repeat forever, so paging stops with an
                // error. Example: cutoff 10:00 and page minimum 10:00 throws, page minimum 09:00
                // continues with cutoff 09:00.
                var oldest = System.Linq.Enumerable.Min(page, row => row.活跃日期);
                if (oldest >= cutoff) throw new System.IO.IOException("旧版服务器分页无法继续，部分用户可能尚未更新，请更新服务端后重试。");
                cutoff = oldest;
            }
        }

        private static void 保存旧页(收钱快报.ServiceReference2.用户类[] rows,
            Action<AgentUserRow[]> save, Func<bool> current)
        {
            // The whole page is validated before any slice is saved, so one null row or blank wxid
            // saves nothing from that page.
            if (System.Linq.Enumerable.Any(rows, row => row == null || string.IsNullOrWhiteSpace(row.wxid)))
                throw new System.IO.IOException("旧版用户列表返回了无效资料。");
            // Saves in slices of 200 with a validity check before each, so 450 rows give saves of
            // 200, 200 and 50.
            for (var index = 0; index < rows.Length; index += 200)
            {
                用户列表同步流程.检查有效(current);
                save(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(rows, index), 200), 转换旧用户)));
            }
        }

        private static AgentUserRow 转换旧用户(收钱快报.ServiceReference2.用户类 row)
        {
            return new AgentUserRow
            {
                Id = row.wxid, Name = row.昵称, Maintainer = row.维护人手机号,
                Phone = row.手机号, WeChat = row.微信号, Referrer = row.推荐人wxid,
                Status = row.支付宝账号, Accounts = row.多开账号, RemoteCode = row.远程码,
                Registered = row.注册日期, Active = row.活跃日期, Expires = row.到期日期,
                Paid = row.付款金额, Revenue = row.总收益, TransferDays = row.可转让天数,
                Version = row.版本号, SystemVersion = row.系统版本, Membership = (int)row.会员类型
            };
        }
    }
}
