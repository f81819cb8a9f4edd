// Stand-in for the WindowsInput library that the host ships: a keyboard is a device, so the
// simulator records each stroke in order instead of sending it to Windows.
using System.Collections.Generic;
using System.Threading;
using WindowsInput.Native;

namespace WindowsInput
{
    public interface IKeyboardSimulator
    {
        IKeyboardSimulator ModifiedKeyStroke(VirtualKeyCode modifierKeyCode, VirtualKeyCode keyCode, int delayMs);

        IKeyboardSimulator KeyPress(VirtualKeyCode keyCode);

        IKeyboardSimulator Sleep(int millisecondsTimeout);
    }

    public sealed class InputSimulator : IKeyboardSimulator
    {
        public static InputSimulator Instance { get; } = new InputSimulator();

        public IKeyboardSimulator Keyboard => this;

        /// <summary>Strokes sent so far, as "modifier+key" or "key".</summary>
        public List<string> Strokes { get; } = new List<string>();

        public IKeyboardSimulator ModifiedKeyStroke(VirtualKeyCode modifierKeyCode, VirtualKeyCode keyCode, int delayMs)
        {
            Strokes.Add(modifierKeyCode + "+" + keyCode);
            Thread.Sleep(delayMs);
            return this;
        }

        public IKeyboardSimulator KeyPress(VirtualKeyCode keyCode)
        {
            Strokes.Add(keyCode.ToString());
            return this;
        }

        public IKeyboardSimulator Sleep(int millisecondsTimeout)
        {
            Thread.Sleep(millisecondsTimeout);
            return this;
        }
    }
}

namespace WindowsInput.Native
{
    public enum VirtualKeyCode
    {
        VK_C = 0x43,
        VK_D = 0x44,
        LWIN = 0x5B,
        LCONTROL = 0xA2,
    }
}
