/*
 * Button states, change arguments and a cursor position for joystick input, holding data only with
 * no behaviour.
 */
using System.Runtime.CompilerServices;

namespace GHIElectronics.NETMF.USBHost {
    public enum USBH_JoystickButtonState {
        Released = 0,
        Pressed = 1,
    }
    public class USBH_JoystickEventArgs {
        public int ChangedButton;
        public USBH_JoystickButtonState ButtonState;
    }
    public class USBH_JoystickCursor {
        public int X;
        public int Y;
    }
}
