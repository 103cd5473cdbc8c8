using System;
using System.Diagnostics;
using System.IO;
using GHIElectronics.NETMF.USBHost;
using WatchRobot;
using Xunit;

namespace USBHost.Tests {
    /// <summary>
    /// A Watch stays subscribed to the controller for the life of the process and takes every device
    /// that connects, so these tests run in a process of their own (see test.sh).
    /// </summary>
    public class WatchTests {
        static readonly byte[] StartAccessPoint = { 0xFF, 0x07, 0x03 };
        static readonly byte[] ReadAccel = { 0xFF, 0x08, 0x07, 0x00, 0x00, 0x00, 0x00 };

        [Fact]
        public void RepliesSetThePositionAndUnpluggingZeroesIt() {
            Watch watch = new Watch();
            int readings = 0;
            watch.NewReading = delegate(Watch sender) { readings++; };
            string end = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Process socat = Ports.PtyPair("Serial-watch", end);
            try {
                using (FileStream dongle = Ports.Open(end, FileAccess.Read))
                using (FileStream dongleOut = Ports.Open(end, FileAccess.Write)) {
                    Assert.Equal(StartAccessPoint, Ports.Read(dongle, StartAccessPoint.Length));
                    Assert.Equal(ReadAccel, Ports.Read(dongle, ReadAccel.Length));
                    byte[] sample = { 0xFF, 0x06, 0x07, 0x01, 5, 0xF0, 0 };
                    Answer(dongle, dongleOut, sample);
                    Ports.WaitFor(() => readings == 1);
                    Assert.Equal("X:5 Y:-16 Z:0", watch.WatchPos.ToString());
                    Assert.True(watch.WatchActive);

                    // A quiet line gives no reading, not the last one again.
                    Answer(dongle, dongleOut, new byte[0]);
                    Answer(dongle, dongleOut, sample);
                    Ports.WaitFor(() => readings == 2);
                    Assert.True(watch.WatchActive);

                    Answer(dongle, dongleOut, new byte[] { 0xFF, 0x06, 0x07, 0x02, 1, 2, 3 });
                    Assert.False(watch.WatchActive);
                    Assert.Equal("X:5 Y:-16 Z:0", watch.WatchPos.ToString());
                    Assert.Equal(2, readings);
                }
                File.Delete(Path.Combine(Ports.Folder, "Serial-watch"));
                Ports.WaitFor(() => watch.WatchPos.ToString() == "X:0 Y:0 Z:0");
            }
            finally {
                socat.Kill();
            }
        }

        /// <summary>
        /// Sends the reply to the request just read, and returns once the Watch has handled it,
        /// which is when its next request comes.
        /// </summary>
        static void Answer(Stream dongle, Stream dongleOut, byte[] reply) {
            dongleOut.Write(reply, 0, reply.Length);
            dongleOut.Flush();
            Assert.Equal(ReadAccel, Ports.Read(dongle, ReadAccel.Length));
        }
    }
}
