using System;

namespace GHIElectronics.NETMF.USBHost {
    /// <summary>
    /// The values match the type byte of the native connect event.
    /// </summary>
    public enum USBH_DeviceType {
        USBH_DeviceType_None = 0,
        Serial = 1,
        Mouse = 2,
        Printer = 3,
    }

    public delegate void USBH_DeviceConnectionEventHandler(USBH_Device device);

    /// <summary>
    /// One interface of a connected device, as reported by USBHostController; drivers are built on
    /// a copy of it.
    /// </summary>
    public class USBH_Device {
        public readonly UInt32 ID;
        public readonly Byte INTERFACE_INDEX;
        public readonly USBH_DeviceType TYPE;
        public readonly UInt16 VENDOR_ID;
        public readonly UInt16 PRODUCT_ID;
        public readonly Byte PORT_NUMBER;

        public USBH_Device(UInt32 id, Byte interfaceIndex, USBH_DeviceType type, UInt16 vendorId, UInt16 productId, Byte portNumber) {
            this.ID = id;
            this.INTERFACE_INDEX = interfaceIndex;
            this.TYPE = type;
            this.VENDOR_ID = vendorId;
            this.PRODUCT_ID = productId;
            this.PORT_NUMBER = portNumber;
        }

        public USBH_Device(USBH_Device device)
            : this(device.ID, device.INTERFACE_INDEX, device.TYPE, device.VENDOR_ID, device.PRODUCT_ID, device.PORT_NUMBER) {
        }
    }
}
