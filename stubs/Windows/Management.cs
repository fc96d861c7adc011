// Stand-in for System.Management (Windows' WMI service), which throws PlatformNotSupportedException
// on Linux. It holds only what IOContrl calls. The Plug and Play entities come from the
// environment variable PNP_DEVICES: entities separated by ';', each "Name|Manufacturer",
// e.g. "Arduino Uno (COM3)|Arduino LLC"; Manufacturer may be left out. The query is not read.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public IEnumerable<ManagementBaseObject> Get()
        {
            var devices = Environment.GetEnvironmentVariable("PNP_DEVICES") ?? "";
            foreach (var entity in devices.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                yield return new ManagementBaseObject(entity.Split('|'));
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(string[] values)
        {
            Properties = new PropertyDataCollection(values);
        }

        public PropertyDataCollection Properties { get; }
    }

    public class PropertyDataCollection
    {
        private readonly string[] names = { "Name", "Manufacturer" };
        private readonly string[] values;

        internal PropertyDataCollection(string[] values)
        {
            this.values = values;
        }

        /// <summary>
        /// A property that the entity lacks has a null Value, as in WMI.
        /// </summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                int i = Array.IndexOf(names, propertyName);
                return new PropertyData(i >= 0 && i < values.Length ? values[i] : null);
            }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
