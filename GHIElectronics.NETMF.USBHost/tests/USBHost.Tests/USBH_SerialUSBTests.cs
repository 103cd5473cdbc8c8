/*
 * Joins a serial device to a pty pair made by socat, where the test holds the other end. It checks
 * writes and reads in both directions and that a read on an idle line returns zero after the read
 * timeout. It then unplugs the device by deleting its ports entry and checks that Disconnected is
 * raised exactly once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using GHIElectronics.NETMF.USBHost;
using Xunit;

namespace USBHost.Tests {
    public class USBH_SerialUSBTests {
        [Fact]
        public void BytesCrossTheLineReadsTimeOutAndUnplugIsReportedOnce() {
            string end = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Process socat = null;
            // socat is assigned inside the plug action so that the finally block can kill it.
            USBH_Device device = Ports.Connect(() => socat = Ports.PtyPair("Serial-serial", end));
            try {
                USBH_SerialUSB serial = new USBH_SerialUSB(device, 9600, Parity.None, 8, StopBits.One);
                int disconnects = 0;
                serial.Disconnected += (sender, args) => disconnects++;
                // The test's end is opened twice, once for reading and once for writing.
                using (FileStream other = Ports.Open(end, FileAccess.Read))
                using (FileStream otherOut = Ports.Open(end, FileAccess.Write)) {
                    byte[] hello = Encoding.ASCII.GetBytes("hello");
                    Assert.Equal(hello.Length, serial.Write(hello, 0, hello.Length));
                    Assert.Equal(hello, Ports.Read(other, hello.Length));

                    byte[] world = Encoding.ASCII.GetBytes("world");
                    otherOut.Write(world, 0, world.Length);
                    otherOut.Flush();
                    byte[] buffer = new byte[world.Length];
                    Assert.Equal(world.Length, serial.Read(buffer, 0, buffer.Length));
                    Assert.Equal(world, buffer);

                    serial.ReadTimeout = 200;
                    DateTime start = DateTime.Now;
                    // Nothing is pending, so Read gives 0, and the next line checks that it waited
                    // at least the 200 ms it was given.
                    Assert.Equal(0, serial.Read(new byte[10], 0, 10));
                    Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(200));
                }
                File.Delete(Path.Combine(Ports.Folder, "Serial-serial"));
                Ports.WaitFor(() => disconnects > 0);
                // Gives a second Disconnected 300 ms to arrive before the count is checked.
                Thread.Sleep(300);
                Assert.Equal(1, disconnects);
            }
            finally {
                socat.Kill();
            }
        }
    }
}
