/*
 * The settings provider named on Properties.Settings. Loading hands the flat name-to-string map of
 * UnifiedConfigService.LoadSerializedSettings to the settings as serialized values; saving passes
 * the serialized values to UnifiedConfigService.SaveSerializedSettings, which merges them into
 * Copy2Call.settings.json (honouring any scoped save that is active on the thread).
 */
using System.Collections.Specialized;
using System.Configuration;

namespace Copy2Call.Properties
{
    internal sealed class UnifiedJsonSettingsProvider : SettingsProvider
    {
        public override string ApplicationName
        {
            get { return "Copy2Call"; }
            set { }
        }

        /// <summary>
        /// The settings base initializes its provider without a name, which ProviderBase refuses.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(string.IsNullOrEmpty(name) ? GetType().Name : name, config);
        }

        /// <summary>
        /// One value per requested property; a property the map lacks keeps its declared default.
        /// </summary>
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            var data = UnifiedConfigService.LoadSerializedSettings(collection);
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                var value = new SettingsPropertyValue(property);
                string serialized;
                if (data.TryGetValue(property.Name, out serialized))
                {
                    value.SerializedValue = serialized;
                }
                value.IsDirty = false;
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            var properties = new SettingsPropertyCollection();
            foreach (SettingsPropertyValue value in collection)
            {
                properties.Add(value.Property);
            }
            UnifiedConfigService.SaveSerializedSettings(collection, properties);
        }
    }
}
