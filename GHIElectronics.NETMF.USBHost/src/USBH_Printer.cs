/*
 * Wraps a connected USBH_Device as a USB printer. The constructor sets up the native side and
 * subscribes to the controller's disconnect event, and the status, reset and send calls go to
 * native methods. SendData keeps calling the native helper until it has taken the whole count or
 * the timeout runs out, and then returns how much it took. When the same device ID disconnects,
 * the handler unsubscribes and raises Disconnected once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace GHIElectronics.NETMF.USBHost {
    /// <summary>
    /// The port status bits of the USB printer class.
    /// </summary>
    [Flags]
    public enum USBH_PrinterStatus {
        /// <summary>
        /// Each value is a single bit, so a status read can combine several; for example, 0x18
        /// means both NotError and Selected.
        /// </summary>
        NotError = 0x08,
        Selected = 0x10,
        PaperEmpty = 0x20,
    }

    public class USBH_PrinterEventArgs { }

    public delegate void USBH_PrinterEventHandler(USBH_Printer sender, USBH_PrinterEventArgs args);

    public class USBH_Printer : USBH_Device {
        uint printerID;
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void Init(UInt32 id, Byte interfaceIndex);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern ~USBH_Printer();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern USBH_PrinterStatus GetStatus();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Reset();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern int SendData_Helper(byte[] buffer, int offset, int count);

        #region Event Handling
        // Dummy method added to allow direct events "+=_Method_" instead of "+= new ...(_Method_)"
        private static void _Dummy(USBH_Printer sender, USBH_PrinterEventArgs args) { }
        /// <summary>
        /// Starts as the dummy, so it can be raised with no null check.
        /// </summary>
        private USBH_PrinterEventHandler _DisconnectedEvent = new USBH_PrinterEventHandler(_Dummy);
        public event USBH_PrinterEventHandler Disconnected {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                _DisconnectedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _DisconnectedEvent -= value;
            }
        }
        #endregion

        public USBH_Printer(USBH_Device device)
            : base(device) {
            this.Init(this.ID, this.INTERFACE_INDEX);
            USBHostController.DeviceDisconnectedEvent += new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
        }

        /// <summary>
        /// Acts only for this printer's ID. Disconnected is raised with null arguments and the
        /// handler list is then dropped.
        /// </summary>
        void USBHostController_DeviceDisconnectedEvent(USBH_Device device) {
            if (device.ID == this.ID) {
                USBHostController.DeviceDisconnectedEvent -= new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
                this._DisconnectedEvent(this, null);
                this._DisconnectedEvent = null;
            }
        }

        /// <summary>
        /// A timeout of -1 means wait until every byte is taken; otherwise it is in milliseconds.
        /// The return value can be less than count. A count of 0 returns 0 without calling the
        /// helper.
        /// </summary>
        public int SendData(byte[] buffer, int offset, int count, int timeout) {

            int totalWrote = 0;
            long startTime = DateTime.Now.Ticks;
            while (totalWrote != count) {
                // The helper's return value is treated as the number of bytes it took. The offset
                // moves forward by that much; for example, count 100 with helper results 60 then
                // 40 returns 100 after two calls.
                totalWrote += this.SendData_Helper(buffer, offset + totalWrote, count - totalWrote);
                if (timeout != -1) {
                    // The timeout is checked only after a helper call, so at least one attempt is
                    // made, and it can be overrun by the length of that call.
                    int msPassed = (int)((DateTime.Now.Ticks - startTime) / TimeSpan.TicksPerMillisecond);
                    if (msPassed > timeout) {
                        break;
                    }
                }
                if (totalWrote < count) {
                    // Sleep(0) yields the processor between partial sends rather than spinning
                    // without a break.
                    Thread.Sleep(0);
                }
            }
            return totalWrote;
        }
    }
}
