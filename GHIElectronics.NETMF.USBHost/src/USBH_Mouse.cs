/*
 * Turns a connected USBH_Device into a mouse that is both polled and raises events. The
 * constructor sets up the native side, subscribes to the controller's disconnect event and then
 * starts a thread. Every 10 ms that thread calls Process to get movement, wheel, cursor and a
 * button bit mask. Movement and wheel changes raise MouseMove and MouseWheel. Each button bit that
 * differs from the previous mask updates its public state field and raises MouseDown or MouseUp.
 * When the device with the same ID disconnects, the thread is told to stop, Disconnected is raised
 * and every handler list is reset to the dummy.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace GHIElectronics.NETMF.USBHost {
    /// <summary>
    /// Each value is the bit number of the button in a report.
    /// </summary>
    public enum USBH_MouseButton {
        LeftButton = 0,
        RightButton = 1,
        MiddleButton = 2,
        XButton1 = 3,
        XButton2 = 4,
    }
    public enum USBH_MouseButtonState {
        Released = 0,
        Pressed = 1,
    }
    /// <summary>
    /// Overwritten by Process's cx and cy outputs on every poll, with no lock, so readers see the
    /// latest value.
    /// </summary>
    public class USBH_MouseCursor {
        public int X;
        public int Y;
    }
    /// <summary>
    /// Filled anew on each poll. A nonzero X or Y raises MouseMove, and a nonzero ScrollWheelValue
    /// raises MouseWheel.
    /// </summary>
    public class USBH_MouseDeltaPosition {
        public int X;
        public int Y;
        public int ScrollWheelValue;
    }

    /// <summary>
    /// The polling thread reuses one instance for every event it raises, so a handler that keeps
    /// the reference sees it overwritten by later polls. During move and wheel events ChangedButton
    /// and ButtonState still hold the values from the last button event.
    /// </summary>
    public class USBH_MouseEventArgs {
        public USBH_MouseButton ChangedButton;
        public USBH_MouseButtonState ButtonState;
        public USBH_MouseDeltaPosition DeltaPosition = new USBH_MouseDeltaPosition();
    }

    public delegate void USBH_MouseEventHandler(USBH_Mouse sender, USBH_MouseEventArgs args);

    public class USBH_Mouse : USBH_Device {
        uint mouseID;

        public USBH_MouseCursor Cursor = new USBH_MouseCursor();
        /// <summary>
        /// These five fields track bits 0 to 4 of the last button mask and are written only by the
        /// polling thread.
        /// </summary>
        public USBH_MouseButtonState LeftButton;
        public USBH_MouseButtonState RightButton;
        public USBH_MouseButtonState MiddleButton;
        public USBH_MouseButtonState XButton1;
        public USBH_MouseButtonState XButton2;

        /// <summary>
        /// Applied to the thread in the constructor before it starts, and still stored after a
        /// disconnect has dropped the thread.
        /// </summary>
        private ThreadPriority deviceThreadPriority = ThreadPriority.Highest;
        private Thread deviceThread;
        /// <summary>
        /// Holds the last button mask seen, so only bits that change produce events. It starts at
        /// 0, so a button already held at the first successful poll gives a MouseDown.
        /// </summary>
        private uint buttons;
        /// <summary>
        /// Set by the disconnect handler. The loop checks it once per pass, so the thread ends
        /// after finishing its current poll.
        /// </summary>
        private bool terminateThread;

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void MouseInit(UInt32 id, Byte INTERFACE_INDEX);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern ~USBH_Mouse();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Scale(float value);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void SetCursorBounds(int minX, int maxX, int minY, int maxY);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void SetCursor(int X, int Y);

        /// <summary>
        /// Events are raised only for calls that return true. Its out values go straight into the
        /// reused event args, into Cursor and into the new button mask.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool Process(out int dx, out int dy, out int dw, out int cx, out int cy, out uint bt);


        /// <summary>
        /// Setting this changes the running thread's priority if there is one; otherwise the value
        /// is only stored.
        /// </summary>
        public ThreadPriority InternalThreadPriority {
            get {
                return this.deviceThreadPriority;
            }
            set {
                this.deviceThreadPriority = value;
                if (this.deviceThread != null) {
                    this.deviceThread.Priority = this.deviceThreadPriority;
                }
            }
        }

        #region Event Handling
        // Dummy method added to allow direct events "+=_Method_" instead of "+= new ...(_Method_)"
        private static void _Dummy(USBH_Mouse m, USBH_MouseEventArgs args) { }
        /// <summary>
        /// Each list starts as the dummy, so the polling thread can invoke it with no null check.
        /// </summary>
        private USBH_MouseEventHandler _Disconnected = new USBH_MouseEventHandler(_Dummy);
        private USBH_MouseEventHandler _MouseDown = new USBH_MouseEventHandler(_Dummy);
        private USBH_MouseEventHandler _MouseUp = new USBH_MouseEventHandler(_Dummy);
        private USBH_MouseEventHandler _MouseMove = new USBH_MouseEventHandler(_Dummy);
        private USBH_MouseEventHandler _MouseWheel = new USBH_MouseEventHandler(_Dummy);
        /// <summary>
        /// Add and remove lock the instance, so subscription changes are serialized with each
        /// other; raising an event does not take this lock.
        /// </summary>
        public event USBH_MouseEventHandler Disconnected {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                _Disconnected += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _Disconnected -= value;
            }
        }
        public event USBH_MouseEventHandler MouseDown {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                _MouseDown += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _MouseDown -= value;
            }
        }
        public event USBH_MouseEventHandler MouseUp {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                _MouseUp += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _MouseUp -= value;
            }
        }
        public event USBH_MouseEventHandler MouseMove {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                _MouseMove += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _MouseMove -= value;
            }
        }
        public event USBH_MouseEventHandler MouseWheel {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                _MouseWheel += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _MouseWheel -= value;
            }
        }
        #endregion

        /// <summary>
        /// The thread is created and given its priority first, but is started last, after MouseInit
        /// and the disconnect subscription. Process is therefore first called on an initialized
        /// device.
        /// </summary>
        public USBH_Mouse(USBH_Device mouse)
            : base(mouse) {
            this.deviceThread = new Thread(new ThreadStart(DeviceThreadMethod));
            this.deviceThread.Priority = this.deviceThreadPriority;
            this.MouseInit(this.ID, this.INTERFACE_INDEX);
            USBHostController.DeviceDisconnectedEvent += new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
            this.Cursor.X = 0;
            this.Cursor.Y = 0;
            this.deviceThread.Start();
        }

        /// <summary>
        /// Runs for every device the controller reports as disconnected, so it acts only when the
        /// ID matches this mouse.
        /// </summary>
        void USBHostController_DeviceDisconnectedEvent(USBH_Device device) {
            if (device.ID == this.ID) {
                // A new delegate for the same method and target compares equal, so this removes
                // the subscription made in the constructor.
                USBHostController.DeviceDisconnectedEvent -= new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
                if (this.deviceThread != null) {
                    this.terminateThread = true;
                    this.deviceThread = null;
                }

                // Raised with null arguments, so Disconnected handlers must not read args.
                this._Disconnected(this, null);

                // Cleared back to the dummy, not null, as the polling thread may still raise one
                // more event.
                this._MouseDown = new USBH_MouseEventHandler(_Dummy);
                this._MouseUp = new USBH_MouseEventHandler(_Dummy);
                this._MouseMove = new USBH_MouseEventHandler(_Dummy);
                this._MouseWheel = new USBH_MouseEventHandler(_Dummy);
                this._Disconnected = new USBH_MouseEventHandler(_Dummy);
            }
        }

        /// <summary>
        /// The loop polls until terminateThread is set. Each successful poll first raises move and
        /// wheel events, then button events, all on this thread.
        /// </summary>
        private void DeviceThreadMethod() {
            int f;
            uint pressed;
            int bitMask;
            uint oldButtons;
            USBH_MouseEventArgs args = new USBH_MouseEventArgs();

            while (!this.terminateThread) {

                // Do not do greater than this time unless your smooth mouse movements not moving
                // Try to not do overhead greater than 10ms
                Thread.Sleep(10);

                if (this.Process(out args.DeltaPosition.X, out args.DeltaPosition.Y, out args.DeltaPosition.ScrollWheelValue, out this.Cursor.X, out this.Cursor.Y, out pressed)) {
                    #region Call Events
                    if (args.DeltaPosition.X != 0 || args.DeltaPosition.Y != 0) {
                        this._MouseMove(this, args);
                    }
                    if (args.DeltaPosition.ScrollWheelValue != 0) {
                        this._MouseWheel(this, args);
                    }
                    #endregion
                    // Example: old mask 0b001 and new mask 0b011 differ only at bit 1, so only
                    // RightButton becomes Pressed and a single MouseDown is raised.
                    if (pressed != this.buttons) {
                        oldButtons = this.buttons;
                        this.buttons = pressed;
                        for (f = 0; f < 5; f++) {
                            // bitMask keeps the bit in its place; for example, f = 1 with pressed
                            // 0b011 gives 2. The old mask is masked the same way, so any
                            // difference means that button changed.
                            bitMask = (int)(pressed & (1 << f));
                            if (((oldButtons & (1 << f))) != bitMask) {

                                #region Set global buttons states
                                // Each button field holds Pressed or Released, whatever its bit.
                                USBH_MouseButtonState state = (bitMask != 0) ? USBH_MouseButtonState.Pressed : USBH_MouseButtonState.Released;
                                // Cases 0 to 4 match the USBH_MouseButton values, so the cast
                                // below names the same button as the field set here.
                                switch (f) {
                                    case 0:
                                        this.LeftButton = state;
                                        break;
                                    case 1:
                                        this.RightButton = state;
                                        break;
                                    case 2:
                                        this.MiddleButton = state;
                                        break;
                                    case 3:
                                        this.XButton1 = state;
                                        break;
                                    case 4:
                                        this.XButton2 = state;
                                        break;
                                }
                                #endregion

                                #region Call Events
                                if (bitMask != 0) {
                                    args.ChangedButton = (USBH_MouseButton)f;
                                    args.ButtonState = USBH_MouseButtonState.Pressed;
                                    this._MouseDown(this, args);
                                }
                                else {
                                    args.ChangedButton = (USBH_MouseButton)f;
                                    args.ButtonState = USBH_MouseButtonState.Released;
                                    this._MouseUp(this, args);
                                }
                                #endregion
                            }
                        }
                    }
                }
            }
        }
    }
}
