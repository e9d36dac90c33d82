using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Brivonix.Analytics.Client.Events
{
    /// <summary>
    /// One analytics event: its category, its name and typed properties, sent as a JSON object.
    /// </summary>
    public class EventData
    {
        private const string CATEGORY = "category";
        private const string EVENT = "event";
        private const string CLIENT_VERSION = "client_version";

        private readonly Dictionary<string, KeyValuePair<string, DataType>> properties_ = new Dictionary<string, KeyValuePair<string, DataType>>();

        public EventData(string category, string eventName)
        {
            SetProperty(CATEGORY, category, DataType.String);
            SetProperty(EVENT, eventName, DataType.String);
        }

        public void SetClientVersion(int version)
        {
            SetProperty(CLIENT_VERSION, version.ToString(), DataType.Integer);
        }

        /// <summary>
        /// Adds the property or overwrites one of the same key.
        /// </summary>
        public void SetProperty(string key, string value, DataType type)
        {
            properties_[key] = new KeyValuePair<string, DataType>(value, type);
        }

        /// <summary>
        /// Invalid when the category or event name is empty, or a value does not read as its type.
        /// </summary>
        public ValidationResult Validate()
        {
            if (String.IsNullOrEmpty(properties_[CATEGORY].Key) || String.IsNullOrEmpty(properties_[EVENT].Key))
                return ValidationResult.Invalid;
            foreach (var property in properties_.Values)
            {
                if (ToValue(property) == null)
                    return ValidationResult.Invalid;
            }
            return ValidationResult.Valid;
        }

        public string ToOutputData()
        {
            var output = new Dictionary<string, object>();
            foreach (var property in properties_)
                output[property.Key] = ToValue(property.Value);
            return new JavaScriptSerializer().Serialize(output);
        }

        private static object ToValue(KeyValuePair<string, DataType> property)
        {
            long number;
            bool flag;
            switch (property.Value)
            {
                case DataType.Integer:
                    return long.TryParse(property.Key, out number) ? (object)number : null;
                case DataType.Boolean:
                    return bool.TryParse(property.Key, out flag) ? (object)flag : null;
                default:
                    return property.Key;
            }
        }
    }
}
