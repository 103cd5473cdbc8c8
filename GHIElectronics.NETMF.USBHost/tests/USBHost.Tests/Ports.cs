using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GHIElectronics.NETMF.USBHost;
using Xunit;

// The controller is static and its devices are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USBHost.Tests {
    /// <summary>
    /// The USB ports folder that the firmware stand-in watches, named by USBH_PORTS.
    /// </summary>
    static class Ports {
        public static readonly string Folder = Environment.GetEnvironmentVariable("USBH_PORTS");

        /// <summary>
        /// Runs plug, which makes an entry in the ports folder, and returns the device that connects.
        /// </summary>
        public static USBH_Device Connect(Action plug) {
            USBH_Device connected = null;
            USBH_DeviceConnectionEventHandler handler = device => connected = device;
            USBHostController.DeviceConnectedEvent += handler;
            try {
                plug();
                WaitFor(() => connected != null);
            }
            finally {
                USBHostController.DeviceConnectedEvent -= handler;
            }
            return connected;
        }

        public static void WaitFor(Func<bool> condition) {
            for (DateTime end = DateTime.Now.AddSeconds(5); !condition() && DateTime.Now < end;) {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// A socat pty pair: one end is the entry in the ports folder, the other is opened by the test.
        /// </summary>
        public static Process PtyPair(string entry, string end) {
            Process socat = Process.Start("socat", "pty,link=" + Path.Combine(Folder, entry) + ",rawer pty,link=" + end + ",rawer");
            WaitFor(() => File.Exists(end));
            return socat;
        }

        /// <summary>
        /// Opens the test's end of a pty pair; Mono's FileStream can't both read and write a pty, so
        /// reading and writing each take a stream.
        /// </summary>
        public static FileStream Open(string end, FileAccess access) {
            return new FileStream(end, FileMode.Open, access, FileShare.ReadWrite, 1);
        }

        public static byte[] Read(Stream stream, int count) {
            byte[] data = new byte[count];
            Task reading = Task.Run(() => {
                for (int got = 0; got < count;) {
                    got += stream.Read(data, got, count - got);
                }
            });
            Assert.True(reading.Wait(5000), "fewer bytes than expected arrived");
            return data;
        }
    }
}
