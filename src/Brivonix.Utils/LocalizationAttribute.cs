using System;
namespace Brivonix.Utils {
    /// <summary>
    /// Names the key of the localised text for a value, e.g. a property of Brivonix.UI.Localisation.strings.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class)]
    public sealed class LocalizationAttribute : Attribute {
        public LocalizationAttribute(string resourceKey) {
            ResourceKey = resourceKey;
        }
        public string ResourceKey { get; private set; }
    }
}
