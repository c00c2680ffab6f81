// Stand-in for WMI (System.Management), whose ManagementObject.InvokeMethod throws
// NotImplementedException under Mono. A method's result holds "Data", an object whose "bytes" is
// the raw content of the file <class>.<method>.bin in the current folder.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal ManagementBaseObject(string propertyName, object value)
        {
            properties[propertyName] = value;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObject
    {
        private readonly string className;

        public ManagementObject(string scopeString, string pathString, object options)
        {
            className = pathString.Split('.')[0];
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            byte[] bytes = File.ReadAllBytes(className + "." + methodName + ".bin");
            return new ManagementBaseObject("Data", new ManagementBaseObject("bytes", bytes));
        }
    }
}
