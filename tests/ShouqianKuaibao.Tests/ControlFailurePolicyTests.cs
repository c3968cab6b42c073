/*
 * Pins how ControlFailurePolicy reads SignalR HubException messages: the code after the
 * RegisterUpdates prefix, or the bare message, picks the retry action, unknown text falls back to
 * Retry, and the exception chain is searched only to a fixed depth.
 */
using System;
using DeviceControl.Contracts;
using Evtelix.DeviceControl;
using Microsoft.AspNetCore.SignalR;
using Xunit;

namespace ShouqianKuaibao.Tests
{
    public class ControlFailurePolicyTests
    {
        /// <summary>
        /// The prefix is only recognised for this method name; the variant naming Other comes back
        /// unclassified.
        /// </summary>
        private const string Prefix = "An unexpected error occurred invoking 'RegisterUpdates' on the server. HubException: ";

        [Fact]
        public void HubCodeAndActionFollowTheServerCode()
        {
            var conflict = new HubException(Prefix + "conflict");
            Assert.Equal("conflict", ControlFailurePolicy.HubCode(conflict));
            Assert.Equal(ControlRetryAction.WaitForRevision, ControlFailurePolicy.Action(conflict));
            Assert.Equal(ControlRetryAction.Reconnect, ControlFailurePolicy.Action(new HubException("superseded")));
            Assert.Equal(ControlRetryAction.WaitForConnection, ControlFailurePolicy.Action(new HubException("forbidden")));
            var unknown = new HubException("something else");
            Assert.Equal("unclassified", ControlFailurePolicy.HubCode(unknown));
            Assert.Equal(ControlRetryAction.Retry, ControlFailurePolicy.Action(unknown));
            Assert.Equal("unclassified", ControlFailurePolicy.HubCode(new HubException(Prefix.Replace("RegisterUpdates", "Other") + "busy")));
        }

        [Fact]
        public void DeeperHubExceptionDecidesWithinEightLevels()
        {
            Exception error = new HubException("superseded");
            // Seven wrappers place the HubException eighth in the chain and it still decides; one
            // more wrapper pushes it to ninth and the result drops to Retry.
            for (int i = 0; i < 7; i++) error = new InvalidOperationException("wrap", error);
            Assert.Equal(ControlRetryAction.Reconnect, ControlFailurePolicy.Action(error));
            Assert.Equal(ControlRetryAction.Retry, ControlFailurePolicy.Action(new InvalidOperationException("wrap", error)));
            // An outer HubException with an unknown code does not decide; the inner superseded one
            // still gives Reconnect.
            Assert.Equal(ControlRetryAction.Reconnect,
                ControlFailurePolicy.Action(new HubException("busy", new HubException("superseded"))));
        }
    }
}
