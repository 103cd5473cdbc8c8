/*
 * Checks the controller's bookkeeping through the ports folder. Creating a Printer entry raises a
 * connect event carrying the Printer type and interface 0, and the device is listed by GetDevices.
 * Deleting the entry raises a disconnect event with the same ID and drops the device from the
 * list. An entry whose prefix names no device type raises a bad connection event instead, and it
 * sets the last error. Each handler is removed in a finally block because the controller's events
 * are static and shared by every test.
 */
using System.IO;
using GHIElectronics.NETMF.USBHost;
using Xunit;

namespace USBHost.Tests {
    public class USBHostControllerTests {
        [Fact]
        public void PluggingAndUnpluggingRaiseEventsAndKeepTheDeviceList() {
            string entry = Path.Combine(Ports.Folder, "Printer-controller");
            USBH_Device device = Ports.Connect(() => File.WriteAllText(entry, ""));
            Assert.True(device.ID >= 100);
            Assert.Equal(USBH_DeviceType.Printer, device.TYPE);
            Assert.Equal(0, device.INTERFACE_INDEX);
            // The device is matched by ID, not by reference.
            Assert.Contains(USBHostController.GetDevices(), listed => listed.ID == device.ID);

            USBH_Device disconnected = null;
            USBH_DeviceConnectionEventHandler handler = gone => disconnected = gone;
            USBHostController.DeviceDisconnectedEvent += handler;
            try {
                File.Delete(entry);
                Ports.WaitFor(() => disconnected != null);
            }
            finally {
                // Without this, the handler would stay on the static event and keep catching later
                // tests' disconnects.
                USBHostController.DeviceDisconnectedEvent -= handler;
            }
            Assert.Equal(device.ID, disconnected.ID);
            // Once the disconnect is raised, the device no longer appears in the list.
            Assert.DoesNotContain(USBHostController.GetDevices(), listed => listed.ID == device.ID);
        }

        [Fact]
        public void AnUnknownTypeRaisesBadConnection() {
            // Bad connections are only reported once the controller has started.
            USBHostController.GetDevices();
            USBH_Device bad = null;
            USBH_DeviceConnectionEventHandler handler = device => bad = device;
            USBHostController.DeviceBadConnectionEvent += handler;
            try {
                // Scanner is not a USBH_DeviceType member, so the controller cannot accept this
                // entry.
                File.WriteAllText(Path.Combine(Ports.Folder, "Scanner-controller"), "");
                Ports.WaitFor(() => bad != null);
            }
            finally {
                USBHostController.DeviceBadConnectionEvent -= handler;
            }
            Assert.Equal(USBH_DeviceType.USBH_DeviceType_None, bad.TYPE);
            // A bad connection carries no type and NO_INTERFACE_ASSOCIATED, and the reason is left
            // in GetLastError.
            Assert.Equal(USBHostController.NO_INTERFACE_ASSOCIATED, bad.INTERFACE_INDEX);
            Assert.Equal(USBH_ERROR.UnknownDevice, USBHostController.GetLastError());
        }
    }
}
