/*
 * Wraps a connected USBH_Device as a serial port reached over USB. The constructor passes baud
 * rate, parity, data bits and stop bits, as numbers, to the native Init and then subscribes to the
 * controller's disconnect event. Line settings are read and written through native getters and
 * setters, with enums converted to and from uint. Read and Write loop over native helpers that may
 * move only part of the data, stopping when the count is met or when their timeout in milliseconds
 * has passed.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO.Ports;
using System.Threading;

namespace GHIElectronics.NETMF.USBHost {
    public class USBH_SerialUSBEventArgs {
    }

    public delegate void USBH_SerialUSBEventHandler(USBH_SerialUSB sender, USBH_SerialUSBEventArgs args);

    public class USBH_SerialUSB : USBH_Device {
        uint serialUSBID;

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void Init(UInt32 id, Byte interfaceIndex, Byte type, int baudrate, UInt32 parity, int dataBits, UInt32 stopBits);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern ~USBH_SerialUSB();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern int Write_Helper(byte[] buffer, int offset, int count);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern int Read_Helper(byte[] buffer, int offset, int count);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void DiscardInBuffer();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void DiscardOutBuffer();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Flush();

        public extern int Baudrate {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }
        public extern int DataBits {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern UInt32 GetHandshake();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void SetHandshake(UInt32 h);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern UInt32 GetPaity();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void SetPaity(UInt32 p);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern UInt32 GetStopBits();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void SetStopBits(UInt32 s);

        #region Event Handling
        // Dummy method added to allow direct events "+=_Method_" instead of "+= new ...(_Method_)"
        private static void _Dummy(USBH_SerialUSB sender, USBH_SerialUSBEventArgs args) { }
        private USBH_SerialUSBEventHandler _Disconnected = new USBH_SerialUSBEventHandler(_Dummy);
        public event USBH_SerialUSBEventHandler Disconnected {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                _Disconnected += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _Disconnected -= value;
            }
        }
        #endregion

        /// <summary>
        /// Both timeouts are in milliseconds, and -1 turns off the time limit in Read and Write.
        /// </summary>
        private int writeTimeout = 500; // 0.5 seconds
        private int readTimeout = 500;
        public USBH_SerialUSB(USBH_Device device, int baudrate, Parity parity, int dataBits, StopBits stopBits)
            : base(device) {

            // The device type and the enum arguments reach native code as plain numbers, so the
            // native side must use the same numbering as the System.IO.Ports enums.
            this.Init(this.ID, this.INTERFACE_INDEX, (byte)this.TYPE, baudrate, (uint)parity, dataBits, (uint)stopBits);
            USBHostController.DeviceDisconnectedEvent += new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
        }

        /// <summary>
        /// Acts only for this port's ID. Disconnected is raised with null arguments and the handler
        /// list is then dropped.
        /// </summary>
        void USBHostController_DeviceDisconnectedEvent(USBH_Device device) {
            if (device.ID == this.ID) {
                USBHostController.DeviceDisconnectedEvent -= new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
                this._Disconnected(this, null);
                this._Disconnected = null;
            }
        }

        public int WriteTimeout {
            get {
                return this.writeTimeout;
            }
            set {
                this.writeTimeout = value;
            }
        }

        public int ReadTimeout {
            get {
                return this.readTimeout;
            }
            set {
                this.readTimeout = value;
            }
        }

        /// <summary>
        /// Returns the number of bytes the helper accepted, which can be less than count when
        /// writeTimeout ends the loop.
        /// </summary>
        public int Write(byte[] buffer, int offset, int count) {
            int totalWrote = 0;
            long startTime = DateTime.Now.Ticks;
            while (true) {
                // Unlike Read, this loop always calls the helper at least once, even when count is
                // 0.
                totalWrote += this.Write_Helper(buffer, offset + totalWrote, count - totalWrote);
                if (writeTimeout != -1) {
                    int msPassed = (int)((DateTime.Now.Ticks - startTime) / TimeSpan.TicksPerMillisecond);
                    if (msPassed > writeTimeout) {
                        break;
                    }
                }
                if (totalWrote < count) {
                    Thread.Sleep(0);
                }
                // Exits on the count being met or passed, so a helper that reports more than was
                // asked still ends the loop.
                if (totalWrote >= count) {
                    break;
                }
            }
            return totalWrote;
        }
        /// <summary>
        /// Returns the bytes actually read, which can be fewer than count if readTimeout ends the
        /// loop. A count of 0 returns 0 without calling the helper.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count) {
            int totalRead = 0;
            long startTime = DateTime.Now.Ticks;
            while (totalRead != count) {
                // The offset moves forward by each helper result; for example, count 10 with
                // results 4, 0 and 6 fills the buffer in three calls.
                totalRead += this.Read_Helper(buffer, offset + totalRead, count - totalRead);
                if (readTimeout != -1) {
                    int msPassed = (int)((DateTime.Now.Ticks - startTime) / TimeSpan.TicksPerMillisecond);
                    if (msPassed > readTimeout) {
                        break;
                    }
                }
                if (totalRead < count) {
                    Thread.Sleep(0);
                }
            }
            return totalRead;
        }

        /// <summary>
        /// Goes through the native getter and setter on every access, with nothing cached here.
        /// </summary>
        public Handshake Handshake {
            get {
                return (Handshake)this.GetHandshake();
            }
            set {
                this.SetHandshake((uint)value);
            }
        }
        /// <summary>
        /// Converted to uint for the native GetPaity and SetPaity calls.
        /// </summary>
        public Parity Parity {
            get {
                return (Parity)this.GetPaity();
            }
            set {
                this.SetPaity((uint)value);
            }
        }
        public void Open() {
        }


        public StopBits StopBits {
            get {
                return (StopBits)this.GetStopBits();
            }
            set {
                this.SetStopBits((uint)value);
            }
        }
    }

}
