/*
 * Lists the actions of a device by creating its COM object from the stored CLSID string and
 * wrapping each action in an OperationModel together with its position. Each OperationModel in
 * turn creates the action's configuration COM object, also by CLSID, to read its settings text.
 */
using System;

namespace PowerHttpServer.Models
{
    public class OperationModel
    {
        public int Index { get; set; }
        public int OpType { get; set; }
        public string Name { get; set; }
        public string Options { get; set; }

        public OperationModel(PowerCommon.IDeviceAction Action, int opIndex)
        {
            Index = opIndex;
            OpType = Action.ID;
            Name = Action.Name;
            // new Guid throws FormatException on a malformed ConfigActiveX string. When no type is
            // found or the created object is not an IConfigActiveX, Options stays null.
            Type type = Type.GetTypeFromCLSID(new Guid(Action.ConfigActiveX));
            if (type == null) return;
            var o = Activator.CreateInstance(type) as PowerCommon.IConfigActiveX;
            if (o == null) return;
            Options = o.Settings;
        }

        public OperationModel()
        {
        }
    }

    public class OperationsModel
    {
        public string DevCLSID { get; private set; }
        public int OldDevID { get; private set; }
        public OperationModel[] Operations { get; private set; }

        public OperationsModel(PowerExt.devices OldDevice)
        {
            DevCLSID = OldDevice.DEVICE_CLSID;
            OldDevID = OldDevice.DEVICE_ID;

            Type type = Type.GetTypeFromCLSID(new Guid(DevCLSID));
            var dev = Activator.CreateInstance(type) as PowerCommon.IDeviceObject;
            // Actions are read by index from 0 to count-1, and each OperationModel keeps its
            // index.
            int opCount = dev.Actions.Count;
            Operations = new OperationModel[opCount];
            for (int i = 0; i < opCount; i++)
            {
                PowerCommon.IDeviceAction Action = dev.Actions.ByIndex(i);
                Operations[i] = new OperationModel(Action, i);
            }
        }
    }
}
