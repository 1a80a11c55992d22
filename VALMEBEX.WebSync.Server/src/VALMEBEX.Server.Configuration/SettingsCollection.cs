using System.Collections.Specialized;
using System.Configuration;

namespace VALMEBEX.Server.Configuration
{
    /// <summary>
    /// Name and value settings: <c>&lt;add name="" value=""/&gt;</c>.
    /// </summary>
    public class SettingsCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            // Name and value start null and are filled from the element's attributes when the
            // config loads.
            return new NameValueConfigurationElement(null, null);
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The name is the key, so settings are looked up by name.
            return ((NameValueConfigurationElement)element).Name;
        }

        public NameValueCollection ToCollection()
        {
            var collection = new NameValueCollection();
            foreach (NameValueConfigurationElement element in this)
                collection[element.Name] = element.Value;
            return collection;
        }
    }
}
