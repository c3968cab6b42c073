/*
 * Keeps one shared WCF client in a static field and also builds separate clients for one-off
 * calls, all through 创建独立客户端. That method points a net.tcp endpoint at port 5355 of the given
 * host, with open and send timeouts from SendTimeout and a fixed 10-second receive timeout. Get
 * hands back the cached client and replaces it when it is closed, faulted or past its age limit.
 * The cancellable 执行一次 lets a cancel handle abort the call while it runs, and always closes and
 * unregisters the client afterwards. 是网络连接异常 walks the inner-exception chain to tell connection
 * failures from server faults.
 */
using System;
using System.ServiceModel;
using System.Net.Sockets;
using System.Net;

namespace 收钱快报
{
    public class Server0
    {
        static 收钱快报.ServiceReference1.Server0Client def;//客户端实例
        static DateTime 创建时间;
        public static 收钱快报.ServiceReference1.Server0Client Get()
        {
            // 创建时间 is reset on every Get that reuses the client, so the cached client is replaced
            // only after more than five minutes without a Get. The field starts at
            // DateTime.MinValue, so the first call always creates a client.
            if ((DateTime.Now - 创建时间).TotalMinutes > 5) return 创建();
            else
            {
                if ((def == null || def.State == CommunicationState.Closed) || def.State == CommunicationState.Faulted)
                {
                    创建();
                }
                创建时间 = DateTime.Now;
                return def;
            }
        }
        public static TimeSpan SendTimeout = new TimeSpan(0, 0, 5);
        public static TResult 执行一次<TResult>(Func<收钱快报.ServiceReference1.Server0Client, TResult> func)
        {
            var client = 创建独立客户端();
            // The client is closed in finally, so it is released even when func throws.
            try { return func(client); } finally { 关闭(client); }
        }
        internal static TResult 执行一次<TResult>(Func<收钱快报.ServiceReference1.Server0Client, TResult> func, string 服务端入口, SandyMiniHvWcf取消句柄 取消句柄)
        {
            return 执行一次(func, 服务端入口, 取消句柄, SendTimeout);
        }
        internal static TResult 执行一次<TResult>(Func<收钱快报.ServiceReference1.Server0Client, TResult> func, string 服务端入口, SandyMiniHvWcf取消句柄 取消句柄, TimeSpan sendTimeout)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));
            if (string.IsNullOrWhiteSpace(服务端入口)) throw new ArgumentException("服务器入口不能为空", nameof(服务端入口));
            if (取消句柄 == null) throw new ArgumentNullException(nameof(取消句柄));
            if (sendTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(sendTimeout));
            // Cancellation is checked both before the client is built and again after it is
            // registered. A cancel that arrives between these two points still stops the call
            // before func runs.
            if (取消句柄.已中止) throw new OperationCanceledException();
            var client = 创建独立客户端(服务端入口, sendTimeout);
            // Hands the handle this client's Abort, so a cancel can tear down a call that is
            // already in flight.
            取消句柄.登记(client, client.Abort);
            try
            {
                if (取消句柄.已中止) throw new OperationCanceledException();
                return func(client);
            }
            finally
            {
                // The nested finally unregisters the client even if closing it throws.
                try
                {
                    关闭(client);
                }
                finally
                {
                    取消句柄.注销(client);
                }
            }
        }
        internal static bool 是网络连接异常(Exception ex)
        {
            while (ex != null)
            {
                // FaultException derives from CommunicationException, so it must be tested first.
                // A fault is an error the server reported, not a lost connection.
                if (ex is FaultException) return false;
                if (ex is EndpointNotFoundException || ex is TimeoutException || ex is CommunicationException)
                    return true;
                if (ex is SocketException || ex is WebException) return true;
                ex = ex.InnerException;
            }
            return false;
        }
        static 收钱快报.ServiceReference1.Server0Client 创建()
        {
            关闭();
            创建时间 = DateTime.Now;
            return def = 创建独立客户端();
        }
        static 收钱快报.ServiceReference1.Server0Client 创建独立客户端()
        {
            return 创建独立客户端(服务客户端.当前服务器入口);
        }
        static 收钱快报.ServiceReference1.Server0Client 创建独立客户端(string 服务端入口)
        {
            return 创建独立客户端(服务端入口, SendTimeout);
        }
        static 收钱快报.ServiceReference1.Server0Client 创建独立客户端(string 服务端入口, TimeSpan sendTimeout)
        {
            普通Bindings 绑定 = new 普通Bindings();
            绑定.OpenTimeout = sendTimeout;
            绑定.SendTimeout = sendTimeout;
            绑定.ReceiveTimeout = new TimeSpan(0, 0, 10);
            return new 收钱快报.ServiceReference1.Server0Client(在线服务.服务端回调0, 绑定,
                new EndpointAddress("net.tcp://" + 服务端入口 + ":5355/net"));
        }
        internal static void 关闭()
        {
            // def is cleared before the old client is closed, so Get never hands out a client that
            // is being shut down.
            var current = def;
            def = null;
            关闭(current);
        }
        static void 关闭(收钱快报.ServiceReference1.Server0Client 客户端)
        {
            if (客户端 == null) return;
            try
            {
                客户端.Close();
            }
            catch (Exception)
            {
                // Close throws on a faulted or broken channel. Abort then releases it without the
                // closing handshake.
                客户端.Abort();
            }
        }
    }
}
