/*
 * Reads a watch's accelerometer over a USB serial link. Connecting a USB device starts a
 * background thread. That thread sends the start message once, then keeps requesting readings.
 * When a reply is valid, it stores X, Y and Z with a timestamp under watchLock and raises
 * NewReading on a new thread. Disconnecting aborts the thread and resets the position and the
 * active flag. Callers get the latest values through the locked properties.
 */
using System;
using System.Threading;
using System.Runtime;
using System.IO.Ports;
using GHIElectronics.NETMF.USBHost;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace WatchRobot{
    public class Watch{
        /// <summary>
        /// Subscribers are called on a fresh thread for each accepted reading, so handlers can run
        /// at the same time as each other and as polling.
        /// </summary>
        public delegate void NewWatchReading(Watch watch);
        public NewWatchReading NewReading = null;

        /// <summary>
        /// Each axis is a signed byte taken straight from the reply; for example, ToString gives
        /// "X:3 Y:-1 Z:64".
        /// </summary>
        public struct Vector3
        {
            public sbyte X, Y, Z;

            public void SetToZero() { X = 0; Y = 0; Z = 0; }
            public override string ToString()
            {
                return "X:" + X.ToString() + " Y:" + Y.ToString() + " Z:" + Z.ToString();
            }
        }

        Vector3 watchPos;
        DateTime lastReading;

        USBH_SerialUSB  watchComs = null;

        //message used to initate contact between robot and watch
        byte[] startAccessPoint   = new byte[]{ 0xFF, 0x07, 0x03 };

        //messages used to utilize the watch's accelerometer
        byte[] readAccel          = new byte[]{ 0xFF, 0x08, 0x07, 0x00, 0x00, 0x00, 0x00 };

        Thread watchControlThread = null;
        byte[] buffer = new byte[100];
        object watchLock = new object();
        bool successfulReading = false;
        
        public Watch()
        {
            USBHostController.DeviceConnectedEvent += new USBH_DeviceConnectionEventHandler(USBHostController_DeviceConnectedEvent);
            USBHostController.DeviceDisconnectedEvent += new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
        }

        void USBHostController_DeviceDisconnectedEvent(USBH_Device device)
        {
            // This acts on any device disconnect while polling runs, and it returns the position
            // to zero and WatchActive to false.
            if (watchControlThread != null)
            {
                watchControlThread.Abort();
                watchControlThread = null;
                watchComs = null;
                watchPos.SetToZero();
                successfulReading = false;
            }
        }

        void USBHostController_DeviceConnectedEvent(USBH_Device device)
        {
            // Every connected device is opened as a serial link at 115200 baud with 8 data bits,
            // no parity and one stop bit, and gets its own polling thread.
            watchComs = new USBH_SerialUSB(device, 115200, Parity.None, 8, StopBits.One);
            watchControlThread = new Thread(watchControl);
            watchControlThread.Start();
        }
        
        public Vector3 WatchPos { get { lock (watchLock) { return watchPos; } } }
        public DateTime LastReading { get { lock (watchLock) { return lastReading; } } }
        public bool WatchActive { get { return successfulReading; } }

        void watchControl()
        {
            watchComs.Write(startAccessPoint, 0, startAccessPoint.Length);
            // The loop runs until watchComs is cleared; each pass writes a request and then blocks
            // in Read for the reply.
            while (watchComs != null)
            {
                try
                {
                    watchComs.Write(readAccel, 0, readAccel.Length);

                    int bytesRead = watchComs.Read(buffer, 0, buffer.Length);

                    // Only whole replies read now, with this four-byte header, are accepted; bytes
                    // 4 to 6 then hold X, Y and Z.
                    if (bytesRead >= 7 && buffer[0] == 0xFF && buffer[1] == 0x06 && buffer[2] == 0x07 && buffer[3] == 0x01)
                    {
                        lock (watchLock)
                        {
                            watchPos.X = (sbyte)buffer[4];
                            watchPos.Y = (sbyte)buffer[5];
                            watchPos.Z = (sbyte)buffer[6];

                            lastReading = DateTime.Now;
                            successfulReading = true;
                        }

                        // The event runs on its own thread so that a slow handler does not hold up
                        // the next request.
                        if (NewReading != null)
                        {
                            new Thread(newReadingEvent).Start();
                        }
                    }
                    else
                    {
                        successfulReading = false;
                    }
                }
                // A failed write or read also marks the watch inactive.
                catch { successfulReading = false; }
            }
        }

        void newReadingEvent()
        {
            NewReading(this);
        }
    }
}
