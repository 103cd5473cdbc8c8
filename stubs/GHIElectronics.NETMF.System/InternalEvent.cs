// Stand-in for the firmware's registry of native events: it keeps each handler under its event id,
// and the firmware stand-in (stubs/firmware) raises an event id with its data through Raise.
using System;
using System.Collections;
using Microsoft.SPOT.Hardware;

namespace GHIElectronics.NETMF.System {
    public static class InternalEvent {
        static Hashtable handlers = new Hashtable();

        public static void RegisterEvent(uint eventId, NativeEventHandler handler) {
            lock (handlers) {
                handlers[eventId] = handler;
            }
        }

        /// <summary>
        /// Calls the handler kept under eventId, if any, with the event's data.
        /// </summary>
        public static void Raise(uint eventId, uint data1, uint data2) {
            NativeEventHandler handler;
            lock (handlers) {
                handler = (NativeEventHandler)handlers[eventId];
            }
            if (handler != null) {
                handler(data1, data2, DateTime.Now);
            }
        }
    }
}
