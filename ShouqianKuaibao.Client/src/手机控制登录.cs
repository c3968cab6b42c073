/*
 * Gets tickets and codes from an HTTPS mobile endpoint for the device that is currently logged in.
 * 获取 requests a challenge, signs it and trades the signature for a ticket. 获取运维 first posts a
 * locally signed proof; when the server asks for registration, it gets a proof through the WCF
 * service and posts that instead. 获取管理码 hands a WCF path and an HTTP path to 手机控制安装出码.获取. Every
 * HTTP call goes through the last 请求 overload, which turns status codes into null, an exception or
 * the body text. Login state and device id are rechecked after each await, so results for a device
 * that is no longer current are dropped.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace 收钱快报
{
    public static class 手机控制登录
    {
        /// <summary>
        /// Each client has redirects off, its own cookie jar, TLS 1.2 only, a 12-second timeout and
        /// a 4096-byte cap on buffered responses. A certificate passes only when there are no
        /// policy errors. On an error, the optional observer is told which action was being
        /// requested.
        /// </summary>
        internal static HttpClient 创建客户端()
        {
            var certificateObserver = 微信扫码登录诊断.捕获证书观察();
            var client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = true,
                CookieContainer = new System.Net.CookieContainer(),
                SslProtocols = SslProtocols.Tls12,
                ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                {
                    if (certificateObserver != null && errors != System.Net.Security.SslPolicyErrors.None)
                    {
                        var query = request?.RequestUri?.Query;
                        // For the query "?action=device-ticket", Substring(8) removes "?action="
                        // and leaves "device-ticket". A query longer than 80 characters, or one
                        // that starts differently, passes null.
                        var action = query != null && query.StartsWith("?action=", StringComparison.Ordinal) && query.Length <= 80
                            ? query.Substring(8) : null;
                        certificateObserver(action, certificate, chain, errors);
                    }
                    return errors == System.Net.Security.SslPolicyErrors.None;
                }
            });
            client.Timeout = TimeSpan.FromSeconds(12);
            client.MaxResponseContentBufferSize = 4096;
            return client;
        }

        public static Task<string> 获取(string deviceId, CancellationToken stopping) => 获取(deviceId, stopping, null);

        public static Task<string> 获取(string deviceId, CancellationToken stopping, Action<string> locationAuthorization)
        {
            return 获取(deviceId, stopping, locationAuthorization, null);
        }

        public static async Task<string> 获取(string deviceId, CancellationToken stopping,
            Action<string> locationAuthorization, Action<string> deviceAutoName)
        {
            // Returns null unless the session is logged in and deviceId is the session's own id.
            if (!在线服务.已登陆 || String.IsNullOrWhiteSpace(deviceId) || 在线服务.id != deviceId) return null;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping))
            {
                using (var client = 创建客户端())
                {
                    // The linked source cancels on the caller's token or after 12 seconds,
                    // whichever comes first. That one deadline covers the challenge, the signing
                    // and the ticket request.
                    deadline.CancelAfter(TimeSpan.FromSeconds(12));
                    // First step: post device=deviceId to device-challenge. An empty or missing
                    // challenge, or a session change while waiting, ends with null.
                    var challenge = await 请求(client, "device-challenge", "device", deviceId, deadline.Token).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(challenge) || !在线服务.已登陆 || 在线服务.id != deviceId) return null;
                    // Signing runs on the thread pool. The token only stops it from starting, so a
                    // signature already in progress is still awaited.
                    var signature = await Task.Run(() => 手机控制安装身份.签名(deviceId, challenge), deadline.Token).ConfigureAwait(false);
                    var parameters = new Dictionary<string, string> { { "signature", signature } };
                    using (var content = new FormUrlEncodedContent(parameters))
                    {
                        // The auto-name callback is gated, so a name that arrives after the
                        // deadline, a logout or a device switch is dropped.
                        var ticket = await 请求(client, "device-ticket", content, deadline.Token, locationAuthorization,
                            delegate (string name) {
                                if (!deadline.IsCancellationRequested && 在线服务.已登陆 && 在线服务.id == deviceId)
                                    deviceAutoName?.Invoke(name);
                            }).ConfigureAwait(false);
                        return 在线服务.已登陆 && 在线服务.id == deviceId ? ticket : null;
                    }
                }
            }
        }

        public static Task<string> 获取运维(string deviceId, CancellationToken stopping)
        {
            return 获取运维(deviceId, stopping, null);
        }

        public static Task<string> 获取运维(string deviceId, CancellationToken stopping,
            Action<string> locationAuthorization, Action<string> deviceAutoName = null)
        {
            return 获取运维(deviceId, stopping, locationAuthorization, deviceAutoName, 创建客户端);
        }

        internal static async Task<string> 获取运维(string deviceId, CancellationToken stopping,
            Action<string> locationAuthorization, Action<string> deviceAutoName,
            Func<HttpClient> createClient)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return null;
            // The work passed to 运维取票协调.执行 collects the location proof and device name into a
            // tuple instead of calling the caller's callbacks. This method invokes those callbacks
            // itself, and only after the result has been checked.
            var result = await 运维取票协调<Tuple<string, string, string>>.执行(deviceId, async () =>
            {
                string location = null;
                string name = null;
                var ticket = await 获取运维核心(deviceId, stopping, value => location = value,
                    value => name = value, createClient).ConfigureAwait(false);
                return Tuple.Create(ticket, location, name);
            }, stopping).ConfigureAwait(false);
            // Anything other than a ticket for the still-current device gives null and fires
            // neither callback. Otherwise the location callback runs even with a null proof, but
            // the name callback runs only when a name arrived.
            if (stopping.IsCancellationRequested || !在线服务.已登陆 || 在线服务.id != deviceId || result.Item1 == null) return null;
            locationAuthorization?.Invoke(result.Item2);
            if (result.Item3 != null) deviceAutoName?.Invoke(result.Item3);
            return result.Item1;
        }

        private static async Task<string> 获取运维核心(string deviceId, CancellationToken stopping,
            Action<string> locationAuthorization, Action<string> deviceAutoName,
            Func<HttpClient> createClient)
        {
            // current is re-evaluated at each check, so a logout or device switch at any point
            // ends the flow with null.
            Func<bool> current = () => 在线服务.已登陆 && !string.IsNullOrWhiteSpace(deviceId) && 在线服务.id == deviceId;
            if (!current()) return null;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping))
            {
                // One 16-second budget covers both attempts. The stopwatch lets the WCF fallback
                // get only the time that is left.
                deadline.CancelAfter(TimeSpan.FromSeconds(16));
                var watch = System.Diagnostics.Stopwatch.StartNew();
                var cancellation = deadline.Token;
                var needsRegistration = false;
                var publicKey = 手机控制安装身份.公钥(deviceId);
                // The challenge signed here is built from a Unix timestamp in seconds and 32
                // random bytes in base64, a 44-character nonce.
                long issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var bytes = new byte[32];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                var nonce = Convert.ToBase64String(bytes);
                var signature = 手机控制安装身份.签名(deviceId, MobileRelayLab.OperationsAccessProof.Challenge(issuedAt, nonce));
                using (var http = createClient())
                {
                    var parameters = new Dictionary<string, string>
                    {
                        { "device", deviceId }, { "key", publicKey },
                        { "issuedAt", issuedAt.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "nonce", nonce }, { "signature", signature }
                    };
                    using (var content = new FormUrlEncodedContent(parameters))
                    {
                        // First attempt: post the device, public key, timestamp, nonce and
                        // signature. 请求 sets needsRegistration when the server lacks version 2 of
                        // the protocol or answers 204, and in that case returns null.
                        var ticket = await 请求(http, "operations-ticket", content, cancellation,
                            delegate (string value) { if (!cancellation.IsCancellationRequested && current()) locationAuthorization?.Invoke(value); },
                            delegate (string name) { if (!cancellation.IsCancellationRequested && current()) deviceAutoName?.Invoke(name); }, value => needsRegistration = value).ConfigureAwait(false);
                        cancellation.ThrowIfCancellationRequested();
                        if (!current()) return null;
                        // Without a registration request, the ticket is returned as is, which may
                        // be null after a 204 or 403.
                        if (!needsRegistration) return ticket;
                    }
                }
                // Fallback: ask the WCF service for a proof, with OperationTimeout lowered to 8
                // seconds. The old value is restored only while the channel is still open. The
                // delegate builds a fresh timestamp, nonce and signature each time it runs.
                var request = Task.Run(() => ServiceInvoke.InvokeThrowing(delegate (服务客户端 client) {
                    if (cancellation.IsCancellationRequested || !current()) return (string)null;
                    TimeSpan previous = client.InnerChannel.OperationTimeout;
                    try
                    {
                        if (previous > TimeSpan.FromSeconds(8)) client.InnerChannel.OperationTimeout = TimeSpan.FromSeconds(8);
                        return 手机控制安装出码.使用设备会话(current, delegate {
                            if (cancellation.IsCancellationRequested || !current()) return null;
                            long attemptIssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            var attemptBytes = new byte[32];
                            using (var random = RandomNumberGenerator.Create()) random.GetBytes(attemptBytes);
                            var attemptNonce = Convert.ToBase64String(attemptBytes);
                            var attemptSignature = 手机控制安装身份.签名(deviceId,
                                MobileRelayLab.OperationsAccessProof.Challenge(attemptIssuedAt, attemptNonce));
                            return client.CreateOperationsAccessProof(deviceId, publicKey, attemptIssuedAt, attemptNonce, attemptSignature);
                        }, () => 在线服务.恢复手机控制设备会话(client, deviceId), cancellation);
                    }
                    finally
                    {
                        if (client.State == System.ServiceModel.CommunicationState.Opened)
                            client.InnerChannel.OperationTimeout = previous;
                    }
                }, cancellation, TimeSpan.FromSeconds(16) - watch.Elapsed), cancellation);
                var proof = await request.ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                if (!current() || proof == null) return null;
                // A proof must be exactly 43 characters from the URL-safe base64 alphabet, the
                // unpadded length of 32 bytes. Any other non-null value throws instead of being
                // sent.
                if (!Regex.IsMatch(proof, @"\A[A-Za-z0-9_-]{43}\z")) throw new System.IO.InvalidDataException("运维接入证明无效。");
                using (var client = createClient())
                {
                    var parameters = new Dictionary<string, string> { { "device", deviceId }, { "proof", proof } };
                    using (var content = new FormUrlEncodedContent(parameters))
                    {
                        // Second attempt: post the device and the proof only. No registration
                        // callback is passed, so the ordinary status rules apply.
                        var ticket = await 请求(client, "operations-ticket", content, cancellation,
                            delegate (string value) { if (!cancellation.IsCancellationRequested && current()) locationAuthorization?.Invoke(value); },
                            delegate (string name) { if (!cancellation.IsCancellationRequested && current()) deviceAutoName?.Invoke(name); }).ConfigureAwait(false);
                        return current() ? ticket : null;
                    }
                }
            }
        }

        internal static Task<string> 获取管理码(string deviceId, string publicKey, CancellationToken stopping, bool desktop = false)
        {
            // current yields the session id only while logged in. Comparing it with deviceId
            // therefore fails after a logout or a device switch.
            Func<string> current = () => 在线服务.已登陆 ? 在线服务.id : null;
            return 手机控制安装出码.获取(deviceId, current, cancellation => ServiceInvoke.InvokeThrowing(delegate (服务客户端 client) {
                if (cancellation.IsCancellationRequested || current() != deviceId) return (string)null;
                TimeSpan previous = client.InnerChannel.OperationTimeout;
                try
                {
                    // Caps the WCF call at 8 seconds. The finally block restores the previous
                    // timeout only if the channel is still open.
                    if (previous > TimeSpan.FromSeconds(8)) client.InnerChannel.OperationTimeout = TimeSpan.FromSeconds(8);
                    return 手机控制安装出码.使用设备会话(() => current() == deviceId, delegate {
                        long issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        var bytes = new byte[32];
                        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                        var nonce = Convert.ToBase64String(bytes);
                        var signature = 手机控制安装身份.签名(deviceId,
                            手机控制安装出码.创建签名挑战(desktop, issuedAt, nonce));
                        // Checked again after signing, so no code is requested for a device that
                        // stopped being current meanwhile.
                        if (cancellation.IsCancellationRequested || current() != deviceId) return null;
                        return client.CreateInstallationControlCode(deviceId, publicKey, desktop, issuedAt, nonce, signature);
                    }, () => 在线服务.恢复手机控制设备会话(client, deviceId), cancellation);
                }
                finally
                {
                    if (client.State == System.ServiceModel.CommunicationState.Opened) client.InnerChannel.OperationTimeout = previous;
                }
            }), async delegate (CancellationToken cancellation) {
                // HTTP path: post the device and key to desktop-code or device-code, as chosen by
                // desktop.
                using (var client = 创建客户端())
                {
                    var parameters = new Dictionary<string, string> { { "device", deviceId }, { "key", publicKey } };
                    using (var content = new FormUrlEncodedContent(parameters))
                        return await 请求(client, desktop ? "desktop-code" : "device-code",
                            content, cancellation).ConfigureAwait(false);
                }
            }, stopping);
        }

        private static async Task<string> 请求(HttpClient client, string action, string name, string value, CancellationToken stopping)
        {
            // Wraps a single name=value pair as form content for the action.
            var parameters = new Dictionary<string, string> { { name, value } };
            using (var content = new FormUrlEncodedContent(parameters))
                return await 请求(client, action, content, stopping).ConfigureAwait(false);
        }

        internal static async Task<string> 请求(HttpClient client, string action, HttpContent content, CancellationToken stopping)
        {
            return await 请求(client, action, content, stopping, null).ConfigureAwait(false);
        }

        private static async Task<string> 请求(HttpClient client, string action, HttpContent content,
            CancellationToken stopping, Action<string> locationAuthorization, Action<string> deviceAutoName = null,
            Action<bool> needsRegistration = null)
        {
            // The diagnostic scope records the status and media type. Any exception, including
            // cancellation, is reported to it and rethrown unchanged.
            using (var diagnostic = 微信扫码登录诊断.开始请求(action))
            {
                try
                {
                    using (var response = await client.PostAsync(
                        "https://mobile.example/mobile/index.ashx?action=" + action, content, stopping).ConfigureAwait(false))
                {
                    diagnostic?.响应((int)response.StatusCode, response.Content?.Headers.ContentType?.MediaType);
                    // Only the first operations-ticket request passes needsRegistration. The
                    // version header must join to exactly "2", so a repeated "2,2" counts as
                    // unsupported.
                    if (needsRegistration != null)
                    {
                        IEnumerable<string> versions;
                        var supported = response.Headers.TryGetValues("X-Operations-Access-Version", out versions)
                            && string.Join(",", versions) == "2";
                        // Without version 2, a 400, 404 or 405 means the server uses the older
                        // flow. With version 2, a 204 asks for registration. Either way the caller
                        // is told and null is returned.
                        var legacy = !supported && (response.StatusCode == System.Net.HttpStatusCode.BadRequest
                            || response.StatusCode == System.Net.HttpStatusCode.NotFound
                            || response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed);
                        if (legacy || (supported && response.StatusCode == System.Net.HttpStatusCode.NoContent))
                        {
                            needsRegistration(true);
                            return null;
                        }
                        // A success status without the version header cannot be read safely under
                        // this protocol, so it throws.
                        if (!supported && response.IsSuccessStatusCode)
                            throw new System.IO.InvalidDataException("运维接入协议响应无效。");
                    }
                    // Because redirects are not followed, a 3xx reaches this check. Together with
                    // 404 and 405 it is reported as a server without this feature.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound
                        || response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed
                        || response.StatusCode >= System.Net.HttpStatusCode.Ambiguous && response.StatusCode < System.Net.HttpStatusCode.BadRequest)
                        throw new NotSupportedException("服务器尚未支持手机扫码接入，请同步更新服务端。");
                    // 204 and 403 become null rather than errors. Any other non-success status
                    // throws through EnsureSuccessStatusCode.
                    if (response.StatusCode == System.Net.HttpStatusCode.NoContent || response.StatusCode == System.Net.HttpStatusCode.Forbidden) return null;
                    response.EnsureSuccessStatusCode();
                    // A body that is not text/plain is treated as a server without this feature.
                    if (response.Content.Headers.ContentType?.MediaType != "text/plain")
                        throw new NotSupportedException("服务器尚未支持手机扫码接入，请同步更新服务端。");
                    if (locationAuthorization != null)
                    {
                        string proof = null;
                        IEnumerable<string> values;
                        // Only the first header value is used, and only when it is at most 2048
                        // characters. The callback always runs when given, possibly with null.
                        if (response.Headers.TryGetValues("X-Location-Authorization", out values))
                            foreach (var value in values)
                            {
                                if (value.Length > 2048) break;
                                proof = value;
                                break;
                            }
                        locationAuthorization(proof);
                    }
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    IEnumerable<string> names;
                    // A device name is taken only for ticket actions, only when the header has
                    // exactly one value, and only when the parser returns non-null.
                    if ((action == "device-ticket" || action == "operations-ticket") && deviceAutoName != null
                        && response.Headers.TryGetValues("X-Device-Auto-Name", out names))
                    {
                        using (var values = names.GetEnumerator())
                        {
                            if (values.MoveNext())
                            {
                                var name = 店铺资料客户端.解析设备自动名称(values.Current);
                                if (!values.MoveNext() && name != null) deviceAutoName(name);
                            }
                        }
                    }
                    return text;
                    }
                }
                catch (Exception error)
                {
                    diagnostic?.失败(error);
                    throw;
                }
            }
        }
    }
}
