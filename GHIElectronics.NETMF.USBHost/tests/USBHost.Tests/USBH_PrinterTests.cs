/*
 * Plugs in a printer through an empty ports entry and checks that SendData reports every byte
 * sent. It also checks that the entry holds exactly those bytes, then deletes the entry and waits
 * for Disconnected.
 */
using System.IO;
using System.Text;
using GHIElectronics.NETMF.USBHost;
using Xunit;

namespace USBHost.Tests {
    public class USBH_PrinterTests {
        [Fact]
        public void SentBytesLandInTheTargetAndUnplugIsReported() {
            string entry = Path.Combine(Ports.Folder, "Printer-printer");
            USBH_Printer printer = new USBH_Printer(Ports.Connect(() => File.WriteAllText(entry, "")));
            bool disconnected = false;
            printer.Disconnected += (sender, args) => disconnected = true;

            byte[] text = Encoding.UTF8.GetBytes("Hello, printer\n");
            Assert.Equal(text.Length, printer.SendData(text, 0, text.Length, 1000));
            // The entry started empty, so it must hold only the sent text.
            Assert.Equal(text, File.ReadAllBytes(entry));

            File.Delete(entry);
            Ports.WaitFor(() => disconnected);
        }
    }
}
