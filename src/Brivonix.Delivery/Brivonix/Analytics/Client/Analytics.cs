using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace Brivonix.Analytics.Client
{
    /// <summary>
    /// The analytics class
    /// </summary>
    public static class Analytics
    {
        // Reserved HPA keys.
        private const string DEBUG_MODE = "debug_mode";

        /// <summary>
        /// The analytics clients version.
        /// </summary>
        public const int CLIENT_VERSION = 2;

        /// <summary>
        /// Backing delegates for the custom events below; they are internal so HandleSuccess and
        /// HandleError can invoke them directly.
        /// </summary>
        internal static EventHandler<PreSendEventArgs> _preSend;
        internal static EventHandler<OnSendFailedEventArgs> _onError;
        internal static EventHandler<OnSendSucceededEventArgs> _onSendSucceeded;

        /// <summary>
        /// A <see cref="IDataSender"/> to send the output data.
        /// </summary>
        public static IDataSender DataSender { get; set; }

        /// <summary>
        /// The client mode (default: <see cref="ClientMode.Off"/>).
        /// </summary>
        public static ClientMode Mode { get; set; }

        /// <summary>
        /// Raised before the data is sent, allowing the app to provide default values.
        /// </summary>
        public static event EventHandler<PreSendEventArgs> PreSend
        {
            add
            {
                // A handler already in the invocation list is not added again, so subscribing
                // twice still gives one call per event.
                if (!IsEventHandlerRegistered(_preSend, value))
                {
                    _preSend += value;
                }
            }
            remove { _preSend -= value; }
        }

        /// <summary>
        /// Raised when the analytics event was successfully sent.
        /// </summary>
        public static event EventHandler<OnSendSucceededEventArgs> OnSendSucceeded
        {
            add
            {
                if (!IsEventHandlerRegistered(_onSendSucceeded, value))
                {
                    _onSendSucceeded += value;
                }
            }
            remove { _onSendSucceeded -= value; }
        }

        /// <summary>
        /// Raised when the send operation fails.
        /// </summary>
        public static event EventHandler<OnSendFailedEventArgs> OnError
        {
            add
            {
                if (!IsEventHandlerRegistered(_onError, value))
                {
                    _onError += value;
                }
            }
            remove { _onError -= value; }
        }

        /// <summary>
        /// Used to avoid multiple subscribes to the same <see cref="Analytics"/> event.
        /// </summary>
        /// <param name="currentHandler">
        /// <see cref="EventHandler{T}"/> get the current <see cref="Analytics"/> event handler.
        /// </param>
        /// <param name="prospectiveHandler">
        /// <see cref="EventHandler{T}"/> get the handler that attempting to subscribe the
        /// <see cref="Analytics"/> event.
        /// </param>
        private static bool IsEventHandlerRegistered(Delegate currentHandler, Delegate prospectiveHandler)
        {
            // Compares each delegate in the chain; delegate equality means the same target and
            // method, so two separately created lambdas count as different handlers.
            if (currentHandler != null)
            {
                foreach (Delegate existingHandler in currentHandler.GetInvocationList())
                {
                    if (existingHandler == prospectiveHandler)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <remarks>
        /// On Failure
        /// </remarks>
        /// <example>
        /// <code>
        /// Analytics.SendAsync(eventData);
        /// </code>
        /// </example>
        /// <summary>
        /// This function sends out an analytics event asynchronously.
        /// </summary>
        /// <param name="eventData">
        /// The type of event to send out.
        /// </param>
        public static void SendAsync(Events.EventData eventData)
        {
            try
            {
                if (DataSender == null)
                {
                    // Reported as High, unlike every other failure here, because no event can be
                    // sent until DataSender is set.
                    HandleError("No sender configured.", eventData, DataSender, Severity.High);
                    return;
                }
                // Checked after the sender, so with both missing only the missing sender is
                // reported.
                if (eventData == null)
                {
                    HandleError("No EventData provided", eventData, DataSender, Severity.Normal);
                    return;
                }
                // Raised with a null sender, since this class is static. Handlers may change
                // eventData before it is stamped and validated.
                if (_preSend != null)
                {
                    _preSend(null, new PreSendEventArgs(eventData));
                }

                // Set after PreSend so a handler cannot override the client version or debug mode;
                // both are always written over whatever the handler put there.
                eventData.SetClientVersion(CLIENT_VERSION);
                // Mode is written as its integer value, e.g. the enum's underlying number as a
                // string, tagged as DataType.Integer.
                eventData.SetProperty(DEBUG_MODE, ((int)Mode).ToString(), DataType.Integer);

                // Validation comes after PreSend and the reserved keys, so values added by
                // handlers are checked too. An invalid event is reported with a null sender and is
                // not sent.
                if (eventData.Validate() == ValidationResult.Invalid)
                {
                    HandleError("Data has failed validation", eventData, null, Severity.Normal);
                    return;
                }

                // Runs without waiting: SendAsync returns before the send finishes, so
                // OnSendSucceeded or OnError is raised later, on whatever thread the continuation
                // runs. A faulted task is reported through OnError and is never rethrown to the
                // caller.
                DataSender.SendDataAsync(eventData.ToOutputData()).ContinueWith(task =>
                                                                                {
                                                                                    if (task.IsFaulted)
                                                                                    {
                                                                                        HandleError(task.Exception, eventData, DataSender, Severity.Normal);
                                                                                        return;
                                                                                    }
                                                                                    HandleSuccess(eventData, DataSender);
                                                                                });

            }
            catch (Exception ex)
            {
                // Anything thrown above, including by a PreSend handler or by SendDataAsync
                // itself, ends up here; the exception object is passed as the sender.
                HandleError(ex, eventData, ex, Severity.Normal);
            }
        }

        /// <summary>
        /// Used to raise the success event if a handler is registered.
        /// </summary>
        /// <param name="data">
        /// <see cref="EventData"> Data to send with the event.</see>
        /// </param>
        /// <param name="Sender">
        /// <see cref="Object"/> calling the send event.
        /// </param>
        internal static void HandleSuccess(Events.EventData data, Object Sender)
        {
            if (_onSendSucceeded != null)
            {
                _onSendSucceeded(Sender, new OnSendSucceededEventArgs(data));
            }
        }

        /// <summary>
        /// Handles error to analytics event issues
        /// </summary>
        /// <param name="reason">
        /// The reason of the failure of the analytics event.
        /// </param>
        /// <param name="data">
        /// The event to which it failed
        /// </param>
        /// <param name="sender">
        /// The object sending the event
        /// </param>
        /// <param name="severity">
        /// The level of error does it has
        /// </param>
        internal static void HandleError(string reason, Events.EventData data, object sender, Severity severity)
        {
            // With no OnError subscriber, failures are dropped silently.
            if (_onError != null)
            {
                _onError(sender, new OnSendFailedEventArgs(reason, data, severity));
            }
        }

        /// <summary>
        /// Handles exceptions being thrown into the error.
        /// </summary>
        /// <param name="exception">
        /// The exception/reason thrown.</param>
        /// <param name="data">
        /// The event to which it failed.
        /// </param>
        /// <param name="sender">
        /// The object sending the event.
        /// </param>
        /// <param name="severity">
        /// The severity of the error.
        /// </param>
        internal static void HandleError(Exception exception, Events.EventData data, Object sender, Severity severity)
        {
            StringBuilder stringBuilder;

            // Task faults arrive wrapped in an AggregateException; each inner message goes on its
            // own line after the outer message, e.g. "outer\ninner1\ninner2".
            if (exception is AggregateException)
            {
                AggregateException aggregateException = exception as AggregateException;

                stringBuilder = new StringBuilder(aggregateException.Message);

                foreach (Exception ex in aggregateException.InnerExceptions)
                {
                    stringBuilder.AppendFormat("\n{0}", ex.Message);
                }
            }
            else
            {
                stringBuilder = new StringBuilder(exception.Message);
            }

            HandleError(stringBuilder.ToString(), data, sender, severity);
        }
    }
}
