/*
 * Plugs in a mouse by making an empty entry in the ports folder and feeds it five four-byte
 * reports by appending them to that entry. It checks the move, wheel, down and up events in order,
 * with the cursor kept in bounds. It then deletes the entry to unplug the mouse.
 */
using System.Collections.Generic;
using System.IO;
using GHIElectronics.NETMF.USBHost;
using Xunit;

namespace USBHost.Tests {
    public class USBH_MouseTests {
        [Fact]
        public void ReportsRaiseEventsButtonsHoldTheirStateAndTheCursorStaysInBounds() {
            string entry = Path.Combine(Ports.Folder, "Mouse-mouse");
            USBH_Mouse mouse = new USBH_Mouse(Ports.Connect(() => File.WriteAllText(entry, "")));
            // Bounds of 0 to 50: the second report moves by 100,-100 from 10,20, giving 110,-80,
            // which is clamped to 50,0.
            mouse.SetCursorBounds(0, 50, 0, 50);
            List<string> events = new List<string>();
            bool disconnected = false;
            mouse.MouseMove += (sender, args) => events.Add("Move " + args.DeltaPosition.X + "," + args.DeltaPosition.Y + " to " + sender.Cursor.X + "," + sender.Cursor.Y);
            mouse.MouseWheel += (sender, args) => events.Add("Wheel " + args.DeltaPosition.ScrollWheelValue);
            mouse.MouseDown += (sender, args) => events.Add("Down " + args.ChangedButton + " " + args.ButtonState + ", right " + sender.RightButton);
            mouse.MouseUp += (sender, args) => events.Add("Up " + args.ChangedButton + " " + args.ButtonState + ", right " + sender.RightButton);
            mouse.Disconnected += (sender, args) => disconnected = true;

            // Reports: buttons, dx, dy, wheel.
            byte[] reports = { 0, 10, 20, 0, 0, 100, 0x9C, 0, 0, 0, 0, 0xFF, 2, 0, 0, 0, 0, 0, 0, 0 };
            // 0x9C is -100 as a signed byte and 0xFF is -1. A buttons byte of 2 presses the right
            // button, and the all-zero report after it releases that button.
            using (FileStream file = new FileStream(entry, FileMode.Append)) {
                file.Write(reports, 0, reports.Length);
            }
            // Five reports give five events; the two all-zero reports are not counted as moves.
            Ports.WaitFor(() => events.Count == 5);
            Assert.Equal(new[] {
                "Move 10,20 to 10,20",
                "Move 100,-100 to 50,0",
                "Wheel -1",
                "Down RightButton Pressed, right Pressed",
                "Up RightButton Released, right Released",
            }, events);

            File.Delete(entry);
            Ports.WaitFor(() => disconnected);
        }
    }
}
