/*
 * Declares the analytics client's shared contracts: a sender that delivers one event's output text
 * asynchronously, enums for mode, failure severity, property type and validation outcome, and
 * event arguments carrying an EventData around a send, with a reason and severity on failure.
 */
using System;
using System.Threading.Tasks;

namespace Brivonix.Analytics.Client
{
    /// <summary>
    /// Sends the output data of one event; a failed send faults the returned task.
    /// </summary>
    public interface IDataSender
    {
        Task SendDataAsync(string data);
    }

    public enum ClientMode
    {
        /// <summary>
        /// Off is the only mode and the value 0, so an unset ClientMode reads as Off.
        /// </summary>
        Off = 0,
    }

    public enum Severity
    {
        Normal,
        High,
    }

    public enum DataType
    {
        /// <summary>
        /// EventData passes String values through, parses Integer as a long and Boolean with
        /// bool.TryParse; a failed parse makes Validate return Invalid.
        /// </summary>
        String,
        Integer,
        Boolean,
    }

    public enum ValidationResult
    {
        Valid,
        Invalid,
    }

    public class PreSendEventArgs : EventArgs
    {
        public PreSendEventArgs(Events.EventData eventData)
        {
            EventData = eventData;
        }

        public Events.EventData EventData { get; }
    }

    public class OnSendSucceededEventArgs : EventArgs
    {
        public OnSendSucceededEventArgs(Events.EventData eventData)
        {
            EventData = eventData;
        }

        public Events.EventData EventData { get; }
    }

    public class OnSendFailedEventArgs : EventArgs
    {
        public OnSendFailedEventArgs(string reason, Events.EventData eventData, Severity severity)
        {
            Reason = reason;
            EventData = eventData;
            Severity = severity;
        }

        public string Reason { get; }
        public Events.EventData EventData { get; }
        public Severity Severity { get; }

        /// <summary>
        /// Handlers log this text, so it carries the reason and the severity.
        /// </summary>
        public override string ToString()
        {
            // The enum prints by name, so a High failure with reason "timeout" gives "High:
            // timeout".
            return Severity + ": " + Reason;
        }
    }
}
