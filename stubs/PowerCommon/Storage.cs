// Stand-in for PowerCommon (another product's library, not served): the interfaces of the data
// storage and of its stored objects (device, parameter group, parameter), with the members this
// program uses. MSSQLDrvDotNet's storage implements them over the database.
using System.Data;

namespace PowerCommon
{
    /// <summary>A storage of one database: its connection and its devices.</summary>
    public interface IPowerDataStorage
    {
        /// <summary>ADO.NET connection string of the database.</summary>
        string ConnectionString { get; }
        /// <summary>A new, closed connection to the database.</summary>
        IDbConnection CreateConnection();
        IDevices Devices { get; }
    }

    /// <summary>A stored object: ID is 0 until the first Update stores it.</summary>
    public interface IPowerDataObject
    {
        int ID { get; }
        string Name { get; set; }
        /// <summary>Writes the object to the storage (insert on the first call, then update).</summary>
        void Update();
    }

    public interface IPowerObject
    {
        /// <summary>Rereads the object and its children from the storage.</summary>
        void Refresh();
    }

    public interface IDevices
    {
        /// <summary>The stored device with that ID, or null.</summary>
        IDevice ByID(int id);
        /// <summary>A new device, stored on its first Update.</summary>
        IDevice CreateDevice();
    }

    public interface IDevice
    {
        string CLSID { get; set; }
        string DeviceType { get; set; }
        IParameterGroups ParameterGroups { get; }
    }

    public interface IParameterGroups
    {
        /// <summary>A new group of this device, stored on its first Update.</summary>
        IParameterGroup CreateParameterGroup();
    }

    public interface IParameterGroup
    {
        int Order { get; set; }
        int Identifier { get; set; }
        IParameters Parameters { get; }
    }

    public interface IParameters
    {
        /// <summary>A new parameter of this group, stored on its first Update.</summary>
        IParameter CreateParameter();
    }

    public interface IParameter
    {
        TParamType ParamType { get; set; }
        TValueType ValueType { get; set; }
        int Order { get; set; }
        int Identifier { get; set; }
        double MulKoeff { get; set; }
        int Status { get; set; }
        bool IsLocked { get; set; }
    }
}
