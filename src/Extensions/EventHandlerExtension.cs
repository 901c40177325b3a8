/*
 * Runs every subscriber of a plain or generic event handler on thread-pool threads without making
 * the caller wait, and logs failures to an optional TraceSource. Both overloads follow the same
 * path: they check arguments synchronously, queue one task with Task.Factory.StartNew, and inside
 * that task spread the invocation list across Parallel.ForEach using the caller's cancellation
 * token. Failures are caught at three levels: per subscriber, around the whole loop, and around
 * scheduling, and each writes a message record followed by the exception object. No task is
 * returned, so callers cannot observe completion, and with no TraceSource every failure is dropped
 * silently.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.RPC.Management.Extensions
{
    /// <summary>
    /// Provides extensions methods for <see cref="System.EventHandler"/> and <see cref="System.EventHandler{TEventArgs}"/> delegates.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class EventHandlerExtension
    {
        /// <summary>
        /// Invokes an event in fire and forget mode. Any exception will be captured and traced in the passed TraceSource.
        /// If a TraceSource is not passed exception will be swallowed.
        /// </summary>
        /// <param name="eventHandler">The <see cref="System.EventHandler"/> to be invoked.</param>
        /// <param name="sender">The source of the event; must not be null.</param>
        /// <param name="eventArgs"><see cref="System.EventArgs.Empty"/> if no event data was passed.</param>
        /// <param name="cancellationToken">Notifies if the event invocation needs to be cancelled.</param>
        /// <param name="traceSource">TraceSource to report exceptions.</param>
        public static void AsyncFireAndForget<T>(this EventHandler<T> eventHandler, object sender, T eventArgs, CancellationToken cancellationToken, TraceSource traceSource = null)
        {
            // A null handler means the event has no subscribers, so returning is the normal no-op
            // case rather than an error.
            if (eventHandler is null)
            {
                return;
            }

            // These argument checks run before the try block, so the ArgumentNullException reaches
            // the caller directly instead of being traced like the later failures.
            if (sender is null)
            {
                throw new ArgumentNullException(nameof(sender));
            }

            // For a value-type T this comparison is always false, so only reference-type event
            // data can be rejected here.
            if (eventArgs is null)
            {
                throw new ArgumentNullException(nameof(eventArgs));
            }

            // Covers only the scheduling call below; anything thrown inside the queued task is
            // handled by the inner try blocks because it surfaces on another thread after this
            // method has returned.
            try
            {
                // MaxDegreeOfParallelism of -1 removes the cap on concurrent subscribers, and the
                // same token used for StartNew also lets Parallel.ForEach stop starting new
                // invocations once cancellation is requested.
                ParallelOptions parallelOptions = new()
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = -1,
                    TaskScheduler = TaskScheduler.Default
                };

                // The returned Task is discarded, which is what makes this fire-and-forget. If the
                // token is already cancelled when this runs, the task is marked cancelled and the
                // action never executes, so no subscriber is called and nothing is traced.
                Task.Factory.StartNew
                (
                    action: () =>
                    {
                        // This try is the only place that sees loop-level failures, because they
                        // occur on the worker thread where no caller can observe them.
                        try
                        {
                            // GetInvocationList splits the multicast delegate into one entry per
                            // subscriber, so each subscriber may run on a different thread in no
                            // guaranteed order. For example, three subscribers may be called
                            // concurrently, and the second may finish before the first.
                            Parallel.ForEach
                            (
                                source: eventHandler.GetInvocationList(),
                                parallelOptions: parallelOptions,
                                body: d =>
                                {
                                #pragma warning disable CA1031 // Do not catch general exception types
                                    // Each subscriber gets its own try/catch, so one throwing
                                    // handler is logged and the others still run. With three
                                    // subscribers where the second throws, the first and third are
                                    // still invoked, and one pair of Error records is written for
                                    // the second.
                                    try
                                    {
                                        // Entries of the invocation list normally share the
                                        // handler's delegate type; any entry that does not match
                                        // is skipped rather than treated as an error.
                                        if (!(d is EventHandler<T> target))
                                        {
                                            return;
                                        }

                                        // Every subscriber receives the same sender and eventArgs
                                        // instance, so handlers running concurrently must not rely
                                        // on mutating the shared event data.
                                        target.Invoke(sender, eventArgs);
                                    }
                                    catch (Exception e)
                                    {
                                        // Each traced failure is written as two records: a fixed
                                        // text message and then the exception itself via
                                        // TraceData, so listeners can read the full exception
                                        // details.
                                        traceSource?.TraceEvent
                                        (
                                            eventType: TraceEventType.Error,
                                            id: 0,
                                            message: "AsyncFireAndForget - Invocation of Target caused an exception"
                                        );

                                        traceSource?.TraceData
                                        (
                                            eventType: TraceEventType.Error,
                                            id: 0,
                                            data: e
                                        );
                                    }
                                #pragma warning restore CA1031 // Do not catch general exception types
                                }
                            );
                        }
                        catch (OperationCanceledException e)
                        {
                            // Cancellation is expected during shutdown-style use, so the message
                            // is logged at Information and the exception only at Verbose, unlike
                            // the Error level used for real failures.
                            traceSource?.TraceEvent
                            (
                                eventType: TraceEventType.Information,
                                id: 0,
                                message: $"AsyncFireAndForget - The operation with EventHandler {eventHandler.GetType().Name} was canceled via cancellation token"
                            );

                            traceSource?.TraceData
                            (
                                eventType: TraceEventType.Verbose,
                                id: 0,
                                data: e
                            );
                        }
                        catch (ObjectDisposedException e)
                        {
                            // Raised when the CancellationTokenSource behind the token was
                            // disposed while the loop still depended on it.
                            traceSource?.TraceEvent
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                message: $"AsyncFireAndForget - The CancellationToken associated with EventHandler {eventHandler.GetType().Name} was disposed"
                            );

                            traceSource?.TraceData
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                data: e
                            );
                        }
                        catch (AggregateException e)
                        {
                            // The handler's runtime type name is put in the message so records
                            // from different events can be told apart in the trace output.
                            traceSource?.TraceEvent
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                message: $"AsyncFireAndForget - Exception(s) thrown while invoking the EventHandler {eventHandler.GetType().Name}"
                            );

                            traceSource?.TraceData
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                data: e
                            );
                        }
                        catch (Exception e)
                        {
                            // Catch-all for anything else escaping Parallel.ForEach, so no
                            // exception leaves the background task unobserved.
                            traceSource?.TraceEvent
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                message: $"AsyncFireAndForget - Exception thrown while invoking the EventHandler {eventHandler.GetType().Name}"
                            );

                            traceSource?.TraceData
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                data: e
                            );
                        }
                    },
                    cancellationToken: cancellationToken,
                    creationOptions: TaskCreationOptions.None,
                    scheduler: TaskScheduler.Default
                );
            }
            catch (ObjectDisposedException e)
            {
                // StartNew throws this synchronously when the CancellationTokenSource behind the
                // token has already been disposed, so no task is queued and no subscriber runs.
                traceSource?.TraceEvent
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    message: $"AsyncFireAndForget - The CancellationToken was disposed"
                );

                traceSource?.TraceData
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    data: e
                );
            }
            catch (ArgumentNullException e)
            {
                // StartNew throws ArgumentNullException only for a null action or scheduler, and
                // both are supplied inline here.
                traceSource?.TraceEvent
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    message: $"AsyncFireAndForget - Either action or scheduler is null"
                );

                traceSource?.TraceData
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    data: e
                );
            }
            catch (ArgumentOutOfRangeException e)
            {
                // StartNew reports an invalid creationOptions value this way;
                // TaskCreationOptions.None is passed here.
                traceSource?.TraceEvent
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    message: $"AsyncFireAndForget - Invalid value for CreationOptions"
                );

                traceSource?.TraceData
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    data: e
                );
            }
            catch (Exception e)
            {
                // Final catch-all so scheduling problems are traced rather than thrown into the
                // code that raised the event.
                traceSource?.TraceEvent
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    message: $"AsyncFireAndForget - Exception firing event"
                );

                traceSource?.TraceData
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    data: e
                );
            }
        }

        /// <summary>
        /// Invokes an event in fire and forget mode. Any exception will be captured and traced in the passed TraceSource.
        /// If a TraceSource is not passed exception will be swallowed.
        /// </summary>
        /// <param name="eventHandler">The <see cref="System.EventHandler"/> to be invoked.</param>
        /// <param name="sender">The source of the event; must not be null.</param>
        /// <param name="eventArgs"><see cref="System.EventArgs.Empty"/> if no event data was passed.</param>
        /// <param name="cancellationToken">Notifies if the event invocation needs to be cancelled.</param>
        /// <param name="traceSource">TraceSource to report exceptions.</param>
        public static void AsyncFireAndForget(this EventHandler eventHandler, object sender, EventArgs eventArgs, CancellationToken cancellationToken, TraceSource traceSource = null)
        {
            // Same contract as the generic overload: no subscribers means nothing to do, and the
            // method returns without tracing anything.
            if (eventHandler is null)
            {
                return;
            }

            // Thrown directly to the caller because it lies outside the try block; callers must
            // pass a real sender.
            if (sender is null)
            {
                throw new ArgumentNullException(nameof(sender));
            }

            // Callers with no event data should pass EventArgs.Empty, because null is rejected
            // here before anything is scheduled.
            if (eventArgs is null)
            {
                throw new ArgumentNullException(nameof(eventArgs));
            }

            // Only exceptions raised while queuing the task are caught here; subscriber and loop
            // errors occur later on a pool thread.
            try
            {
                // The unbounded degree of parallelism and the shared token behave exactly as in
                // the generic overload, so cancellation can stop both the task start and the loop.
                ParallelOptions parallelOptions = new()
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = -1,
                    TaskScheduler = TaskScheduler.Default
                };

                // The queued task is not stored or returned, so the caller continues immediately
                // and cannot wait for or inspect the subscribers' completion.
                Task.Factory.StartNew
                (
                    action: () =>
                    {
                        try
                        {
                            // Every subscriber of the plain EventHandler becomes one parallel work
                            // item, so subscribers may run concurrently and in any order.
                            Parallel.ForEach
                            (
                                source: eventHandler.GetInvocationList(),
                                parallelOptions: parallelOptions,
                                body: d =>
                                {
                                #pragma warning disable CA1031 // Do not catch general exception types
                                    try
                                    {
                                        // Entries that are not plain EventHandler delegates are
                                        // skipped silently instead of raising an error.
                                        if (!(d is EventHandler target))
                                        {
                                            return;
                                        }

                                        // All subscribers share one sender and one EventArgs
                                        // instance, so any shared state they touch must tolerate
                                        // concurrent calls.
                                        target.Invoke(sender, eventArgs);
                                    }
                                    catch (Exception e)
                                    {
                                        // A subscriber's exception is traced and swallowed here,
                                        // so the remaining subscribers are unaffected and nothing
                                        // escapes to the loop-level catches.
                                        traceSource?.TraceEvent
                                        (
                                            eventType: TraceEventType.Error,
                                            id: 0,
                                            message: "AsyncFireAndForget - Invocation of Target caused an exception"
                                        );

                                        traceSource?.TraceData
                                        (
                                            eventType: TraceEventType.Error,
                                            id: 0,
                                            data: e
                                        );
                                    }
                                #pragma warning restore CA1031 // Do not catch general exception types
                                }
                            );
                        }
                        catch (OperationCanceledException e)
                        {
                            // A cancellation requested while the loop is running stops further
                            // invocations; it is traced at Information with the exception at
                            // Verbose because it is an expected outcome.
                            traceSource?.TraceEvent
                            (
                                eventType: TraceEventType.Information,
                                id: 0,
                                message: $"AsyncFireAndForget - The operation with EventHandler {eventHandler.GetType().Name} was canceled via cancellation token"
                            );

                            traceSource?.TraceData
                            (
                                eventType: TraceEventType.Verbose,
                                id: 0,
                                data: e
                            );
                        }
                        catch (ObjectDisposedException e)
                        {
                            // Covers a token whose source was disposed while the loop was still in
                            // progress.
                            traceSource?.TraceEvent
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                message: $"AsyncFireAndForget - The CancellationToken associated with EventHandler {eventHandler.GetType().Name} was disposed"
                            );

                            traceSource?.TraceData
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                data: e
                            );
                        }
                        catch (AggregateException e)
                        {
                            // Logged at Error together with the handler's type name so the failing
                            // event can be identified from the trace.
                            traceSource?.TraceEvent
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                message: $"AsyncFireAndForget - Exception(s) thrown while invoking the EventHandler {eventHandler.GetType().Name}"
                            );

                            traceSource?.TraceData
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                data: e
                            );
                        }
                        catch (Exception e)
                        {
                            // Ensures no exception from the loop is left unobserved on the
                            // background task.
                            traceSource?.TraceEvent
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                message: $"AsyncFireAndForget - Exception thrown while invoking the EventHandler {eventHandler.GetType().Name}"
                            );

                            traceSource?.TraceData
                            (
                                eventType: TraceEventType.Error,
                                id: 0,
                                data: e
                            );
                        }
                    },
                    cancellationToken: cancellationToken,
                    creationOptions: TaskCreationOptions.None,
                    scheduler: TaskScheduler.Default
                );
            }
            catch (ObjectDisposedException e)
            {
                // The token's source was already disposed when StartNew ran, so no work was queued
                // and no subscriber was invoked.
                traceSource?.TraceEvent
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    message: $"AsyncFireAndForget - The CancellationToken was disposed"
                );

                traceSource?.TraceData
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    data: e
                );
            }
            catch (ArgumentNullException e)
            {
                traceSource?.TraceEvent
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    message: $"AsyncFireAndForget - Either action or scheduler is null"
                );

                traceSource?.TraceData
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    data: e
                );
            }
            catch (ArgumentOutOfRangeException e)
            {
                traceSource?.TraceEvent
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    message: $"AsyncFireAndForget - Invalid value for CreationOptions"
                );

                traceSource?.TraceData
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    data: e
                );
            }
            catch (Exception e)
            {
                // Any other scheduling failure is traced here instead of being thrown back at the
                // code raising the event.
                traceSource?.TraceEvent
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    message: $"AsyncFireAndForget - Exception firing event"
                );

                traceSource?.TraceData
                (
                    eventType: TraceEventType.Error,
                    id: 0,
                    data: e
                );
            }
        }
    }
}
