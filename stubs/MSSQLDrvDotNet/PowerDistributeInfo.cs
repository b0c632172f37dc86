// Stand-in for MSSQLDrvDotNet.PowerDistributeInfo (the licence key of another product's storage
// driver, not served). The real class reads the hardware key; this stand-in has no key reader, so
// it always reports no key: no serial number, no licensed component and a soft limit. Nothing
// (setting, date or file) changes that.
using System.Collections.Generic;

namespace MSSQLDrvDotNet
{
    /// <summary>A software component licensed by the key.</summary>
    public class SoftSupportComponents
    {
        internal SoftSupportComponents(int id) { ID = id; }

        public int ID { get; private set; }
    }

    /// <summary>The licence key: the components it holds and whether it lifts the soft limit.</summary>
    public class PowerKey
    {
        // No key is read, so the key holds no component.
        private readonly List<SoftSupportComponents> components = new List<SoftSupportComponents>();

        /// <summary>The component with that ID when the key holds it, otherwise null.</summary>
        public SoftSupportComponents IncludedCompsByID(int id)
        {
            return components.Find(c => c.ID == id);
        }

        /// <summary>True only for a key without a soft limit; no key is read, so false.</summary>
        public bool NoSoftLimit
        {
            get { return false; }
        }
    }

    public class PowerDistributeInfo
    {
        public PowerDistributeInfo()
        {
            Key = new PowerKey();
            SerialNumber = string.Empty;
        }

        /// <summary>Serial number of the key; empty, as no key is read.</summary>
        public string SerialNumber { get; private set; }

        public PowerKey Key { get; private set; }
    }
}
