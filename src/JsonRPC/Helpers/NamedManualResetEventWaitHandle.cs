namespace Torritix.RPC.Management.JsonRPC.Helpers
{
    using Torritix.Client.Framework.Security;
    using System.Diagnostics;
    using System.Runtime.Versioning;
    using System.Security.AccessControl;
    using System.Threading;

    /// <summary>
    /// Helper class to wrap around and consume EventWaitHandles that are created by STT on demand.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class NamedManualResetEventWaitHandle
    {
        /// <summary>
        /// Generate the name of the event to be waited on.
        /// </summary>
        /// <param name="eventName">The name of the event.</param>
        /// <returns>The full event name.</returns>
        public static string GenerateEventName(string eventName) => $@"Global\{eventName}-JSONRPCServerAvailabilityEvent";

        /// <summary>
        /// Open the named event, or create it when it does not exist yet.
        /// </summary>
        /// <param name="pipeName">The name of the pipe.</param>
        ///  <param name="created">Does event exits or created first time.</param>
        /// <param name="traceSource">Instance of trace source.</param>
        /// <returns>The named event wait handle.</returns>
        public static EventWaitHandle GetNamedManualResetEventWaitHandle(string pipeName, out bool created, TraceSource traceSource = null)
        {
            // Stays false when an existing event is opened; only the Create path can set it.
            created = false;
            EventWaitHandle namedEvent = null;
            // For example, pipe "abc" gives "Global\abc-JSONRPCServerAvailabilityEvent"; the
            // Global\ prefix makes the event visible across sessions.
            var eventName = NamedManualResetEventWaitHandle.GenerateEventName(pipeName);

            traceSource?.TraceEvent(TraceEventType.Verbose, 0,
                $"Trying to open existing named event: {eventName}");

            //EventWaitHandleSecurity with Set and Wait permissions
            //Allow Access to wait and wait till STT creates a named event and signaled it.
            EventWaitHandleSecurity security = new EventWaitHandleSecurity();
            // Synchronize allows waiting and Modify allows Set and Reset; the same rights are
            // requested when opening.
            EventWaitHandleRights waitSetRights = EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify;

            // Built-in Users and LocalSystem both get these rights, so processes running as either
            // can open the event.
            EventWaitHandleAccessRule accessRule = new EventWaitHandleAccessRule(LocalAccounts.Groups.BuiltinUsersSid, waitSetRights, AccessControlType.Allow);
            security.AddAccessRule(accessRule);

            accessRule = new EventWaitHandleAccessRule(LocalAccounts.Users.LocalSystemSid, waitSetRights, AccessControlType.Allow);
            security.AddAccessRule(accessRule);

            // Opening fails when the event does not exist or the caller lacks these rights, and
            // either case falls through to Create.
            if (!EventWaitHandleAcl.TryOpenExisting(eventName, waitSetRights, out namedEvent))
            {
                // A manual-reset event that starts unsignaled; once set, it releases every waiter
                // until it is reset. The ACL applies only if this call creates the event.
                namedEvent = EventWaitHandleAcl.Create(false, EventResetMode.ManualReset,
                    eventName, out created, security);
                // created is false here if another process created the event between the open
                // attempt and this call.
                traceSource?.TraceEvent(TraceEventType.Verbose, 0,
                    created ? "An existing named event was not found. Creating a new event: " + eventName : "An existing named event was found: " + eventName);
            }
            else
            {
                traceSource?.TraceEvent(TraceEventType.Verbose, 0,
                    "An existing named event was found: " + eventName);
            }
            return namedEvent;
        }
    }
}
