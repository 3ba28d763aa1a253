using System;
using vJoyWrapper;

namespace Example
{
    /// <summary>
    /// Sets one axis, presses one button and sends the state: Example.exe AXIS VALUE BUTTON
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int axis = int.Parse(args[0]);
            uint value = uint.Parse(args[1]);
            byte button = byte.Parse(args[2]);
            using (var joystick = new VJoy())
            {
                if (!joystick.IsDeviceAccessible())
                {
                    Console.Error.WriteLine("The joystick device is not accessible.");
                    return 1;
                }
                try
                {
                    joystick.SetAxis(axis, value);
                    joystick.SetButton(button, true);
                }
                catch (ArgumentOutOfRangeException e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 2;
                }
                joystick.UpdateJoystick();
                Console.WriteLine("Sent axis {0} = {1} and button {2} pressed.", axis, value, button);
                return 0;
            }
        }
    }
}
