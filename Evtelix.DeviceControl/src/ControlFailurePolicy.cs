/*
 * Turns failures from SignalR hub calls into a retry decision. Action walks an exception and its
 * inner exceptions, and for the first HubException whose code, normalised by HubCode, is one it
 * maps, it returns the matching action; otherwise it falls back to Retry.
 */
using System;
using DeviceControl.Contracts;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Evtelix.DeviceControl
{
    internal static class ControlFailurePolicy
    {
        internal static string HubCode(HubException error)
        {
            var message = error.Message;
            // Only failures from these three methods have the client's wrapper prefix stripped.
            var methods = new[] { "ReportIncident", "RegisterUpdates", "ReportUpdateResult" };
            foreach (var method in methods)
            {
                var prefix = "An unexpected error occurred invoking '" + method + "' on the server. HubException: ";
                if (!message.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // Example: "...invoking 'ReportIncident' on the server. HubException: busy"
                // reduces to "busy".
                message = message.Substring(prefix.Length);
                break;
            }
            switch (message)
            {
                case "invalid":
                case "timeout":
                case "invalid_request":
                case "conflict":
                case "capacity":
                case "revision_conflict":
                case "incident_capacity":
                case "forbidden":
                case "unauthorized":
                case "rate_limited":
                case "unsupported":
                case "unavailable":
                case "superseded":
                case "busy":
                    return message;
                // Anything else, including a message still carrying an unstripped prefix, becomes
                // "unclassified".
                default:
                    return "unclassified";
            }
        }

        internal static ControlRetryAction Action(Exception error)
        {
            // At most eight exceptions are examined: the outer one plus seven nested inner
            // exceptions.
            for (var depth = 0; error != null && depth < 8; depth++, error = error.InnerException)
            {
                var hub = error as HubException;
                if (hub == null) continue;
                // Codes with no case here, such as "timeout", "busy" or "unclassified", fall
                // through, so deeper exceptions are still checked.
                switch (HubCode(hub))
                {
                    case "invalid":
                    case "invalid_request":
                    case "conflict":
                    case "revision_conflict":
                        return ControlRetryAction.WaitForRevision;
                    case "forbidden":
                    case "unauthorized":
                    case "unsupported":
                        return ControlRetryAction.WaitForConnection;
                    case "superseded":
                        return ControlRetryAction.Reconnect;
                }
            }
            // Reached for a null error, for no HubException within eight levels, or when only
            // unmapped codes were found.
            return ControlRetryAction.Retry;
        }
    }
}
