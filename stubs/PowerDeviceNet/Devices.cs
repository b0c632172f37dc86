// Stand-in for the LoRa device drivers of PowerDeviceNet (another product's device-driver library,
// not served). A driver binds to a stored device (Init) and sets it up (Install); these stand-ins
// carry no actions of their own, so every action is refused as not supported.
using System;
using PowerCommon;

namespace PowerDeviceNet.Devices
{
    public abstract class LoraDeviceObject : IDeviceObject, IActionDetails, IDeviceActions
    {
        private IDevice device;
        private IActionDetailsListener listener;
        private int progress;

        public bool Init(IDevice device)
        {
            this.device = device;
            return device != null;
        }

        /// <summary>True when Init bound a device that is already stored.</summary>
        public bool Install()
        {
            var stored = device as IPowerDataObject;
            return stored != null && stored.ID != 0;
        }

        public IDeviceActions Actions
        {
            get { return this; }
        }

        public int Count
        {
            get { return 0; }
        }

        public IDeviceAction ByIndex(int index)
        {
            throw new ArgumentOutOfRangeException("index", index, "У устройства нет операций");
        }

        public TDeviceActionResult ExecuteAction(int actionId, string options)
        {
            progress = 0;
            if (listener != null)
                listener.Operation(TDetailedOperationMode.domError, "Операция " + actionId + " не поддерживается", 0);
            progress = 100;
            return TDeviceActionResult.darNotSupported;
        }

        public int ActionProgress
        {
            get { return progress; }
        }

        public void SetListener(IActionDetailsListener listener)
        {
            this.listener = listener;
        }
    }

    public class IXLAVIA_LoRa_WAN : LoraDeviceObject { }
    public class mur1001_9CML : LoraDeviceObject { }
    public class SmartOnLora : LoraDeviceObject { }
    public class MUR1001_5_ADN_Lora : LoraDeviceObject { }
    public class MFCALora : LoraDeviceObject { }
    public class Wristband : LoraDeviceObject { }
    public class SmartSocketLora : LoraDeviceObject { }
    public class TUB4Lora : LoraDeviceObject { }
    public class LartechLoRa : LoraDeviceObject { }
    public class LightSensor : LoraDeviceObject { }
}
