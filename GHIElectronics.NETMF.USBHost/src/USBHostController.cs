/*
 * Tracks the USB devices the native host reports and republishes its notifications as static
 * events. The native side is started only once, by the first subscriber to DeviceConnectedEvent or
 * the first call to GetDevices. Either one registers the dispatcher for connect, disconnect and
 * bad-connection events. The dispatcher adds connected devices to a list before raising
 * DeviceConnectedEvent, and raises DeviceDisconnectedEvent for a removed device before dropping it
 * from the list. Device classes such as USBH_Mouse listen to DeviceDisconnectedEvent to shut
 * themselves down.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

using GHIElectronics.NETMF.System;
using Microsoft.SPOT.Hardware;

namespace GHIElectronics.NETMF.USBHost {
    /// <summary>
    /// Why the last device connected badly.
    /// </summary>
    public enum USBH_ERROR {
        NoError = 0,
        UnknownDevice = 1,
        OpenFailed = 2,
    }

    public static class USBHostController {

        /// <summary>
        /// Used as the interface index of the placeholder device passed to bad-connection handlers.
        /// </summary>
        public const byte NO_INTERFACE_ASSOCIATED = 255;

        /// <summary>
        /// Holds every connected device. It is changed only in the dispatcher and copied out by
        /// GetDevices.
        /// </summary>
        static ArrayList deviceList = new ArrayList();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void Reset();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static USBH_ERROR GetLastError();

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern static void GetDeviceParams(UInt32 ID, out UInt16 VENDOR_ID, out UInt16 PRODUCT_ID, out Byte PORT_NUMBER);

        #region Event Handling
        // Dummy method added to allow direct events "+=_Method_" instead of "+= new ...(_Method_)"
        private static void _Dummy(USBH_Device device) { }

        // Events
        private static USBH_DeviceConnectionEventHandler _DeviceConnectedEvent = new USBH_DeviceConnectionEventHandler(_Dummy);
        /// <summary>
        /// Subscribing here is one of the two paths that start the native host. isStarted makes
        /// sure registration and InternalStart happen only once.
        /// </summary>
        public static event USBH_DeviceConnectionEventHandler DeviceConnectedEvent {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                if (isStarted == false) {
                    InternalEvent.RegisterEvent(100, nativeEventDispatcher_OnInterrupt);
                    InternalEvent.RegisterEvent(2, nativeEventDispatcher_OnInterrupt);
                    InternalEvent.RegisterEvent(3, nativeEventDispatcher_OnInterrupt);
                    InternalStart();
                    isStarted = true;
                }
                _DeviceConnectedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _DeviceConnectedEvent -= value;
            }
        }

        private static USBH_DeviceConnectionEventHandler _DeviceDisconnectedEvent = new USBH_DeviceConnectionEventHandler(_Dummy);
        /// <summary>
        /// Subscribing here does not start the native host, so these handlers fire only after
        /// DeviceConnectedEvent or GetDevices has started it.
        /// </summary>
        public static event USBH_DeviceConnectionEventHandler DeviceDisconnectedEvent {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                _DeviceDisconnectedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _DeviceDisconnectedEvent -= value;
            }
        }

        private static USBH_DeviceConnectionEventHandler _DeviceBadConnectionEvent = new USBH_DeviceConnectionEventHandler(_Dummy);
        public static event USBH_DeviceConnectionEventHandler DeviceBadConnectionEvent {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                _DeviceBadConnectionEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _DeviceBadConnectionEvent -= value;
            }
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern static void InternalStart();

        private static bool isStarted = false;

        /// <summary>
        /// Synchronized on a static method locks on the type, so event dispatch, GetDevices and the
        /// Synchronized accessors run one at a time. Event IDs of 100 or more mean a connect, 2
        /// means a disconnect and 3 means a bad connection.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void nativeEventDispatcher_OnInterrupt(uint eventID, uint data2, DateTime time) {
            USBH_Device device;
            int f;

            // Device has been connected  
            if (eventID >= 100) {
                // On connect the event ID itself is the device ID. data2 carries the interface
                // index in its low byte and the device type in the next byte; for example, 0x0301
                // gives index 1 and type 3.
                UInt32 deviceID = eventID;
                Byte interfaceIndex = (Byte)data2;
                Byte type = (Byte)(data2 >> 8);

                UInt16 vendorID;
                UInt16 productID;
                Byte portNumber;

                GetDeviceParams(deviceID, out vendorID, out productID, out portNumber);

                device = new USBH_Device(deviceID, interfaceIndex, (USBH_DeviceType)type, vendorID, productID, portNumber);
                // Added before the event is raised, so a handler that calls GetDevices already
                // sees the new device.
                deviceList.Add(device);
                _DeviceConnectedEvent(device);
            }
            // Device has been disconnected
            else if (eventID == 2) {
                // Every list entry with the matching ID gets its own disconnect event.
                try {
                    for (f = 0; f < deviceList.Count; f++) {
                        device = (USBH_Device)deviceList[f];
                        if (device.ID == data2) {
                            _DeviceDisconnectedEvent(device);
                        }
                    }
                }
                finally {
                    // Removal works on an array copy so the list can shrink without disturbing the
                    // loop. Being in finally, it still happens if a disconnect handler throws.
                    USBH_Device[] deviceArrayList = (USBH_Device[])deviceList.ToArray(typeof(USBH_Device));
                    for (f = 0; f < deviceArrayList.Length; f++) {
                        if (deviceArrayList[f].ID == data2) {
                            deviceList.Remove(deviceArrayList[f]);
                        }
                    }
                }
            }
            // Bad connection even triggered
            else if (eventID == 3) {
                // On a bad connection data2 is the port number. The device passed on has ID 0, no
                // interface and no vendor or product, so it stands for the port and not for a
                // usable device.
                _DeviceBadConnectionEvent(new USBH_Device(0, USBHostController.NO_INTERFACE_ASSOCIATED, USBH_DeviceType.USBH_DeviceType_None, 0, 0, (byte)data2));
            }
        }

        /// <summary>
        /// Also starts the native host on first use, in the same way as the first
        /// DeviceConnectedEvent subscription.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static USBH_Device[] GetDevices() {
            if (isStarted == false) {
                // Device has been connected
                InternalEvent.RegisterEvent(100, nativeEventDispatcher_OnInterrupt);
                // Device has been disconnected
                InternalEvent.RegisterEvent(2, nativeEventDispatcher_OnInterrupt);
                // Bad connection even triggered
                InternalEvent.RegisterEvent(3, nativeEventDispatcher_OnInterrupt);
                InternalStart();
                isStarted = true;
            }

            // Returns a new array, so later connects and disconnects do not change what the caller
            // holds.
            return (USBH_Device[])deviceList.ToArray(typeof(USBH_Device));
        }
        #endregion
    }
}
