using System;
using System.ComponentModel;
using System.IO;
using Xunit;

namespace vJoyWrapper.Tests
{
    /// <summary>
    /// Drives VJoy against the stand-in device in stubs/, whose file is named by JOYSTICK_DEVICE.
    /// The variable is process-wide, so all tests stay in this one class and run one at a time.
    /// </summary>
    public sealed class VJoyTests : IDisposable
    {
        private const int StateSize = 77;
        private const int AxisXOffset = 12;
        private const int ButtonsOffset = 72;
        private readonly string _devicePath;

        public VJoyTests()
        {
            _devicePath = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("JOYSTICK_DEVICE", _devicePath);
        }

        public void Dispose()
        {
            File.Delete(_devicePath);
        }

        /// <summary>
        /// The 77 bytes the device should hold: all zero but the given (offset, value) fields
        /// </summary>
        private static byte[] State(params uint[] offsetsAndValues)
        {
            var state = new byte[StateSize];
            for (int i = 0; i < offsetsAndValues.Length; i += 2)
            {
                BitConverter.GetBytes(offsetsAndValues[i + 1]).CopyTo(state, (int)offsetsAndValues[i]);
            }
            return state;
        }

        [Fact]
        public void UpdateJoystickSendsTheStateSetOnlyWhenCalled()
        {
            using (var joystick = new VJoy())
            {
                Assert.True(joystick.IsDeviceAccessible());
                joystick.SetAxis(VJoy.JoystickAxis.AxisX, 16500);
                joystick.SetAxis(1, 200);
                joystick.SetButton(3, true);
                joystick.SetButton(31, true);
                Assert.Empty(File.ReadAllBytes(_devicePath));

                joystick.UpdateJoystick();

                Assert.Equal(State(AxisXOffset, 16500, 16, 200, ButtonsOffset, 0x80000008),
                             File.ReadAllBytes(_devicePath));
            }
        }

        [Fact]
        public void EachAxisLandsInItsOwnField()
        {
            using (var joystick = new VJoy())
            {
                for (uint i = 0; i < 8; i++)
                {
                    joystick.SetAxis((VJoy.JoystickAxis)i, 1000 + i);
                }
                joystick.UpdateJoystick();

                byte[] sent = File.ReadAllBytes(_devicePath);
                for (int i = 0; i < 8; i++)
                {
                    Assert.Equal((uint)(1000 + i), BitConverter.ToUInt32(sent, AxisXOffset + 4 * i));
                }
            }
        }

        [Fact]
        public void ReleasingAButtonClearsOnlyItsOwnBit()
        {
            using (var joystick = new VJoy())
            {
                joystick.SetButton(0, true);
                joystick.SetButton(5, true);
                joystick.SetButton(31, true);
                joystick.SetButton(5, false);
                joystick.UpdateJoystick();

                Assert.Equal(State(ButtonsOffset, 0x80000001), File.ReadAllBytes(_devicePath));
            }
        }

        [Fact]
        public void OutOfRangeInputThrowsAndChangesNothingSent()
        {
            using (var joystick = new VJoy())
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => joystick.SetAxis(VJoy.JoystickAxis.AxisX, VJoy.AxisMax + 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => joystick.SetAxis(8, 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => joystick.SetButton(32, true));
                joystick.SetAxis(VJoy.JoystickAxis.AxisY, VJoy.AxisMax);
                joystick.UpdateJoystick();

                Assert.Equal(State(16, VJoy.AxisMax), File.ReadAllBytes(_devicePath));
            }
        }

        [Fact]
        public void AbsentDeviceFailsUntilItAppears()
        {
            File.Delete(_devicePath);
            using (var joystick = new VJoy())
            {
                Assert.False(joystick.IsDeviceAccessible());
                Assert.Throws<Win32Exception>(() => joystick.UpdateJoystick());

                File.WriteAllBytes(_devicePath, new byte[0]);
                joystick.SetButton(1, true);
                joystick.UpdateJoystick();

                Assert.Equal(State(ButtonsOffset, 2), File.ReadAllBytes(_devicePath));

                // Another VJoy's failed open leaves a last error that a good update must ignore.
                Environment.SetEnvironmentVariable("JOYSTICK_DEVICE", _devicePath + ".absent");
                using (var absent = new VJoy())
                {
                    Assert.False(absent.IsDeviceAccessible());
                }
                Environment.SetEnvironmentVariable("JOYSTICK_DEVICE", _devicePath);
                joystick.SetButton(2, true);
                joystick.UpdateJoystick();

                Assert.Equal(State(ButtonsOffset, 6), File.ReadAllBytes(_devicePath));
            }
        }

        [Fact]
        public void DisposeReleasesTheDevice()
        {
            var joystick = new VJoy();
            joystick.UpdateJoystick();
            joystick.Dispose();
            File.Delete(_devicePath);

            Assert.Throws<Win32Exception>(() => joystick.UpdateJoystick());
            joystick.Dispose();
        }
    }
}
