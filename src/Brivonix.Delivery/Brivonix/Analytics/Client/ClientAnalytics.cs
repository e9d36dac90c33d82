using System;
using System.Collections.Generic;
using System.Reflection;

namespace Brivonix.Analytics.Client
{
    /// <summary>
    /// Marks a property that <see cref="ClientAnalytics.Send"/> sends under the given name. A fixed
    /// property takes its value from <see cref="FixedData"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AnalyticsPropertyAttribute : Attribute
    {
        public AnalyticsPropertyAttribute(string name, bool isFixed = false)
        {
            Name = name;
            IsFixed = isFixed;
        }

        public string Name { get; }
        public bool IsFixed { get; }
    }

    /// <summary>
    /// The per-install values that every event carries, by property name.
    /// </summary>
    public static class FixedData
    {
        private static readonly Dictionary<string, string> values_ = new Dictionary<string, string>();

        public static void SetFixedData(string gameShortName, string gtid)
        {
            lock (values_)
            {
                values_["game_short_name"] = gameShortName;
                values_["gtid"] = gtid;
            }
        }

        internal static string Get(string name)
        {
            lock (values_)
            {
                string value;
                values_.TryGetValue(name, out value);
                return value;
            }
        }
    }

    /// <summary>
    /// Base of the analytics events: subclasses set Category and Event and mark the properties to
    /// send with <see cref="AnalyticsPropertyAttribute"/>.
    /// </summary>
    public class ClientAnalytics
    {
        private readonly Dictionary<string, KeyValuePair<string, DataType>> extra_ = new Dictionary<string, KeyValuePair<string, DataType>>();

        public string Category { get; protected set; }
        public string Event { get; protected set; }

        public void SetProperty(string key, string value, DataType type = DataType.String)
        {
            extra_[key] = new KeyValuePair<string, DataType>(value, type);
        }

        public void SetProperty(string key, bool value)
        {
            SetProperty(key, value.ToString(), DataType.Boolean);
        }

        protected void AddMachineID()
        {
            SetProperty("machine_id", Delivery.Utils.GetRegistryValueFull<string>(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid",
                Delivery.Utils.RegistryOptions.MachineOnly, Delivery.Utils.RegistryUsed.OSArch));
        }

        /// <summary>
        /// Builds the event and hands it to <see cref="Analytics.SendAsync"/>; properties without a
        /// value are left out. Never throws: failures go to Analytics.OnError.
        /// </summary>
        public void Send()
        {
            try
            {
                var data = new Events.EventData(Category, Event);
                foreach (PropertyInfo property in GetType().GetProperties())
                {
                    var attribute = (AnalyticsPropertyAttribute)Attribute.GetCustomAttribute(property, typeof(AnalyticsPropertyAttribute));
                    if (attribute == null)
                        continue;
                    object value = attribute.IsFixed ? FixedData.Get(attribute.Name) : property.GetValue(this);
                    if (value is bool)
                        data.SetProperty(attribute.Name, value.ToString(), DataType.Boolean);
                    else if (value is int || value is long)
                        data.SetProperty(attribute.Name, value.ToString(), DataType.Integer);
                    else if (value != null)
                        data.SetProperty(attribute.Name, value.ToString(), DataType.String);
                }
                foreach (var property in extra_)
                {
                    if (property.Value.Key != null)
                        data.SetProperty(property.Key, property.Value.Key, property.Value.Value);
                }
                Analytics.SendAsync(data);
            }
            catch (Exception ex)
            {
                Analytics.HandleError(ex, null, this, Severity.Normal);
            }
        }
    }
}
