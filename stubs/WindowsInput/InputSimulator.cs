// Stand-in for WindowsInput (see README): simulated key presses are recorded, never sent to the system.
using System.Collections.Generic;

namespace WindowsInput
{
    public static class InputSimulator
    {
        // Every key asked for, in order; the host reads and clears it.
        public static readonly List<VirtualKeyCode> KeyPresses = new List<VirtualKeyCode>();

        public static void SimulateKeyPress(VirtualKeyCode keyCode)
        {
            KeyPresses.Add(keyCode);
        }
    }
}
