/*
 * Turns the command-line words, joined by spaces, into UTF-8 bytes, hooks three handlers to the
 * controller's static connection events, then parks the main thread so that only those handlers
 * run. A connected mouse is wrapped in a USBH_Mouse whose button, move and wheel events print the
 * cursor. A connected printer is wrapped in a USBH_Printer and sent the text once. The text is
 * shared with the connect handler, so Main sets it before hooking that handler.
 */
using System;
using System.Text;
using System.Threading;
using GHIElectronics.NETMF.USBHost;

namespace USBHostExample {
    /// <summary>
    /// Prints each device that connects, disconnects or connects badly, and each mouse's events;
    /// sends the text given on the command line to each printer. Runs until Ctrl+C.
    /// </summary>
    public class Program {
        /// <summary>
        /// Set once in Main; with no arguments it is an empty array, not null.
        /// </summary>
        static byte[] text;

        public static void Main(string[] args) {
            text = Encoding.UTF8.GetBytes(string.Join(" ", args));
            USBHostController.DeviceConnectedEvent += DeviceConnected;
            USBHostController.DeviceDisconnectedEvent += device => Print("Disconnected", device);
            // Prints the controller's last error rather than the device it was handed.
            USBHostController.DeviceBadConnectionEvent += device => Console.WriteLine("Bad connection: " + USBHostController.GetLastError());
            // Main has nothing left to do; all output comes from the event handlers.
            Thread.Sleep(Timeout.Infinite);
        }

        static void Print(string what, USBH_Device device) {
            Console.WriteLine(what + ": " + device.TYPE + " " + device.ID + ", interface " + device.INTERFACE_INDEX);
        }

        static void PrintMouse(string what, USBH_Mouse mouse) {
            Console.WriteLine(what + ", cursor " + mouse.Cursor.X + "," + mouse.Cursor.Y);
        }

        static void DeviceConnected(USBH_Device device) {
            Print("Connected", device);
            if (device.TYPE == USBH_DeviceType.Mouse) {
                USBH_Mouse mouse = new USBH_Mouse(device);
                mouse.MouseDown += (sender, args) => PrintMouse("MouseDown " + args.ChangedButton, sender);
                mouse.MouseUp += (sender, args) => PrintMouse("MouseUp " + args.ChangedButton, sender);
                // Each handler prints the cursor of sender, the mouse that raised the event.
                mouse.MouseMove += (sender, args) => PrintMouse("MouseMove " + args.DeltaPosition.X + "," + args.DeltaPosition.Y, sender);
                mouse.MouseWheel += (sender, args) => PrintMouse("MouseWheel " + args.DeltaPosition.ScrollWheelValue, sender);
            }
            else if (device.TYPE == USBH_DeviceType.Printer) {
                USBH_Printer printer = new USBH_Printer(device);
                // sent is the count SendData returns, which can be compared with text.Length.
                int sent = printer.SendData(text, 0, text.Length, 1000);
                Console.WriteLine("Printer: sent " + sent + " bytes, status " + printer.GetStatus());
            }
        }
    }
}
