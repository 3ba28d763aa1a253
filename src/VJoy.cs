using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace vJoyWrapper
{
    /// <summary>
    /// Wrapper class for vJoy
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
    [SuppressUnmanagedCodeSecurity()]
    public sealed class VJoy : IDisposable
    {
        /// <summary>
        /// Enum listing possible joystick axes
        /// </summary>
        public enum JoystickAxis
        {
            AxisX = 0,
            AxisY = 1,
            AxisZ = 2,
            AxisXRot = 3,
            AxisYRot = 4,
            AxisZRot = 5,
            Slider = 6,
            Dial = 7
        }

        /// <summary>
        /// Struct containing the joystick state
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct JoystickState
        {
            /// <summary>
            /// The driver reads this struct as a raw buffer, so field order and Pack = 1 fix the
            /// layout: 18 uints (72 bytes) + Buttons (4) + Hat (1) = 77 bytes with no padding.
            /// Reordering or adding fields changes what the device receives.
            /// </summary>
            public uint Throttle;
            public uint Rudder;
            public uint Aileron;
            public uint AxisX;
            public uint AxisY;
            public uint AxisZ;
            public uint AxisXRot;
            public uint AxisYRot;
            public uint AxisZRot;
            public uint Slider;
            public uint Dial;
            public uint Wheel;
            public uint AxisVX;
            public uint AxisVY;
            public uint AxisVZ;
            public uint AxisVBRX;
            public uint AxisVBRY;
            public uint AxisVBRZ;
            public uint Buttons;
            public byte Hat;
        }

        public const uint AxisMax = 33000;
        private const string DeviceName = "\\\\.\\PPJoyIOCTL1";
        private SafeFileHandle _hFileHandle;
        private bool _isDisposed;
        private JoystickState _joyState;

        /// <summary>
        /// Constructor
        /// </summary>
        public VJoy()
        {
            // All axes start at 0 and all buttons released until the Set methods change them.
            _joyState = new JoystickState();
        }

        /// <summary>
        /// Test whether the PPJoy device is ready
        /// </summary>
        /// <returns>Returns true if the device is ready, otherwise false.</returns>
        public bool IsDeviceAccessible()
        {
            // This opens the device as a side effect, and the handle stays open for later updates.
            GetFileHandle();
            return (_hFileHandle != null && !_hFileHandle.IsClosed && !_hFileHandle.IsInvalid);
        }

        /// <summary>
        /// Sets an axis to the specified value
        /// </summary>
        /// <param name="axisNum">Axis number (in range 0-7)</param>
        /// <param name="value">Axis position between 0 and AxisMax</param>
        public void SetAxis(int axisNum, uint value)
        {
            // Any int casts to the enum. Numbers outside 0-7 reach the default case and throw.
            SetAxis((JoystickAxis)axisNum, value);
        }

        /// <summary>
        /// Sets an axis to the specified value
        /// </summary>
        /// <param name="axis">An axis to set</param>
        /// <param name="value">Axis position between 0 and AxisMax</param>
        public void SetAxis(JoystickAxis axis, uint value)
        {
            // The range is 0 to AxisMax inclusive, and it is checked before any field changes.
            if (value > AxisMax)
            {
                throw new ArgumentOutOfRangeException("Value out of range.");
            }

            // The enum numbers are not the struct field order. The switch does the mapping, so
            // renumbering the enum changes what SetAxis(int) sets.
            switch (axis)
            {
                case JoystickAxis.AxisX:
                    _joyState.AxisX = value;
                    break;
                case JoystickAxis.AxisXRot:
                    _joyState.AxisXRot = value;
                    break;
                case JoystickAxis.AxisY:
                    _joyState.AxisY = value;
                    break;
                case JoystickAxis.AxisYRot:
                    _joyState.AxisYRot = value;
                    break;
                case JoystickAxis.AxisZ:
                    _joyState.AxisZ = value;
                    break;
                case JoystickAxis.AxisZRot:
                    _joyState.AxisZRot = value;
                    break;
                case JoystickAxis.Slider:
                    _joyState.Slider = value;
                    break;
                case JoystickAxis.Dial:
                    _joyState.Dial = value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unknown joystick axis");
            }
        }

        /// <summary>
        /// Sets a button to the specified value
        /// </summary>
        /// <param name="buttonNum">Button number (in range 0-31)</param>
        /// <param name="value">Bool indicating the state the button should be set to. True if the button should be depressed, otherwise false.</param>
        public void SetButton(byte buttonNum, bool value)
        {
            // C# masks a uint shift count to its low five bits, so without this check button 32
            // would shift by 0 and change button 0.
            if (buttonNum >= 32)
            {
                throw new ArgumentOutOfRangeException("Button number out of range");
            }
            if (value == true)
            {
                // Each button is one bit: button 3 sets mask 1 << 3 = 0x8 and leaves the other
                // bits as they are.
                _joyState.Buttons |= 1u << buttonNum;
            }
            else
            {
                _joyState.Buttons &= ~(1u << buttonNum);
            }
        }

        /// <summary>
        /// Commit the current state of the virtual joystick.
        /// </summary>
        public void UpdateJoystick()
        {
            // Only this call sends anything. SetAxis and SetButton change the in-memory state
            // only.
            SendUpdate(_joyState);
        }


        /// <summary>
        /// Calls DeviceIoControl on PPJoyIOCTL1 with code 2320
        /// </summary>
        [SecurityPermission(SecurityAction.Assert, Flags = SecurityPermissionFlag.UnmanagedCode)]
        private void SendUpdate(JoystickState JoyState)
        {
            GetFileHandle();
            uint dwBytesReturned = 0;
            System.Threading.NativeOverlapped overlapped = new System.Threading.NativeOverlapped();

            uint Code = 2320;
            bool bSuccess = NativeMethods.DeviceIoControl(_hFileHandle,
                                                          Code,
                                                          JoyState,
                                                          (uint)Marshal.SizeOf(JoyState),
                                                          new byte[0],
                                                          0,
                                                          ref dwBytesReturned,
                                                          ref overlapped);

            // Read the error right after the native call, before other calls can overwrite it.
            int LastErrNum = Marshal.GetLastWin32Error();
            if (_hFileHandle.IsInvalid || _hFileHandle.IsClosed)
            {
                CloseFileHandle();
            }
            // The last error tells why only when the call failed. Closing the handle first
            // makes the next update reopen the device.
            if (!bSuccess && LastErrNum != 0)
            {
                CloseFileHandle();
                throw new System.ComponentModel.Win32Exception(LastErrNum);
            }
            if (!bSuccess)
            {
                CloseFileHandle();
                throw new System.Exception("Operation failed - DeviceIoControl() returned false");
            }
        }

        private SafeFileHandle GetFileHandle()
        {
            // An invalid handle is closed and nulled so the check below falls through and
            // CreateFile is tried again.
            if (_hFileHandle != null && _hFileHandle.IsInvalid)
            {
                CloseFileHandle();
            }
            if (_hFileHandle != null && !_hFileHandle.IsClosed && !_hFileHandle.IsInvalid)
            {
                return _hFileHandle;
            }
            // If the device is absent this can store an invalid handle. IsDeviceAccessible and the
            // next GetFileHandle call detect that.
            _hFileHandle = NativeMethods.CreateFile(DeviceName,
                                        NativeMethods.EFileAccess.GenericRead |
                                        NativeMethods.EFileAccess.GenericWrite,
                                        NativeMethods.EFileShare.Read |
                                        NativeMethods.EFileShare.Write,
                                        IntPtr.Zero,
                                        NativeMethods.ECreationDisposition.OpenExisting,
                                        0,
                                        new SafeFileHandle(IntPtr.Zero, true));
            return _hFileHandle;
        }

        private void CloseFileHandle()
        {
            if (_hFileHandle != null)
            {
                try
                {
                    _hFileHandle.Close();
                    _hFileHandle.Dispose();
                }
                catch (ApplicationException) { /* Workaround for bug in .net 2.0 which trips over the INVALID_HANDLE_VALUE */ }
            }
            // Always nulled, so GetFileHandle opens a new handle on its next call.
            _hFileHandle = null;
        }



#region IDisposable Members

        ~VJoy()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        // The bulk of the clean-up code is implemented in Dispose(bool)
        internal void Dispose(bool disposing)
        {
            // The handle is closed whatever _isDisposed holds. Repeated calls close nothing more
            // because the field is null after the first.
            if (!_isDisposed)
            {
                // Free Managed Resources
            }

            // Free Unmanaged Resources
            CloseFileHandle();

            _isDisposed = true;
        }

        // The generic Dispose() method which can be called from user code or the runtime.
        public void Dispose()
        {
            // Dispose of this object's unmanaged resources.  Dispose of 
            // any managed resources this object might have a handle to.  
            // Use the same code as a call to Dispose(false) except suppress 
            // finalization of this object since Dispose() has already taken 
            // care of the resource cleanup.
            Dispose(true);
            // Done after Dispose(true) so the finalizer does not run the cleanup again.
            GC.SuppressFinalize(this);
        }

#endregion
    }

}
