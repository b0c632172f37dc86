// Stand-in for PowerCommon (another product's library, not served): the interfaces of a device
// driver (device object, its actions, action progress reports, action settings control), with the
// members this program uses. PowerDeviceNet's drivers implement them.
namespace PowerCommon
{
    public enum TDeviceActionResult
    {
        darSuccess,
        darError,
        darNotSupported
    }

    public enum TDetailedOperationMode
    {
        domInfo,
        domError
    }

    public interface IDeviceObject
    {
        /// <summary>Binds the driver to a stored device.</summary>
        bool Init(IDevice device);
        /// <summary>Sets up the bound device for this driver.</summary>
        bool Install();
        IDeviceActions Actions { get; }
        TDeviceActionResult ExecuteAction(int actionId, string options);
        /// <summary>Progress of the running action, 0..100.</summary>
        int ActionProgress { get; }
    }

    public interface IDeviceActions
    {
        int Count { get; }
        IDeviceAction ByIndex(int index);
    }

    public interface IDeviceAction
    {
        int ID { get; }
        string Name { get; }
        /// <summary>CLSID of the control that edits the action's settings.</summary>
        string ConfigActiveX { get; }
    }

    public interface IConfigActiveX
    {
        string Settings { get; }
    }

    /// <summary>Lets a caller follow the steps of a running action.</summary>
    public interface IActionDetails
    {
        void SetListener(IActionDetailsListener listener);
    }

    public interface IActionDetailsListener
    {
        void Operation(TDetailedOperationMode AMode, string AStr, int ARepeatNum);
    }
}
