/*
 * Sends simulated keystrokes through the WindowsInput keyboard simulator and sorts WPF key events
 * by their key and the current modifier state. All sending goes through one shared simulator
 * instance. Every check reads Keyboard.Modifiers when the method runs rather than taking it from
 * the event, so the result reflects which modifiers are held at that moment. Digit checks return a
 * tuple of a match flag and the digit, so a caller can test for the number and read it in one
 * call.
 */
using System.Linq;
using System.Windows.Input;
using WindowsInput;
using WindowsInput.Native;

namespace Prilalio.Utils
{
    public static class KeyboardHelper
    {
        /// <summary>
        /// One simulator shared by every Send method; it is obtained once, when the class is first
        /// used.
        /// </summary>
        static IKeyboardSimulator keyboard = InputSimulator.Instance.Keyboard;
        public static void SendHotKey(VirtualKeyCode m, VirtualKeyCode key, int delayms)
        {
            keyboard.ModifiedKeyStroke(m, key, delayms);
        }
        public static void CtrlC()
        {
            keyboard.ModifiedKeyStroke(VirtualKeyCode.LCONTROL, VirtualKeyCode.VK_C, 10);
        }
        public static void SendWinD()
        {
            keyboard.ModifiedKeyStroke(VirtualKeyCode.LWIN, VirtualKeyCode.VK_D, 10);
        }
        public static void Send(VirtualKeyCode modif, VirtualKeyCode key)
        {
            keyboard.ModifiedKeyStroke(modif, key, 10);
        }
        public static void Send(VirtualKeyCode key, int delay)
        {
            // Waits for delay first, then presses and releases key with no modifier.
            keyboard.Sleep(delay);
            keyboard.KeyPress(key);
        }
        public static bool IsAltDown
        {
            get
            {
                return IsAllModifierKeyDown(ModifierKeys.Alt);
            }
        }
        public static bool IsCtrlDown
        {
            get
            {
                return IsAllModifierKeyDown(ModifierKeys.Control);
            }
        }
        public static bool IsShiftDown
        {
            get
            {
                return IsAllModifierKeyDown(ModifierKeys.Shift);
            }
        }
        public static bool IsCtrlOrShiftDown
        {
            get
            {
                return IsAnyModifierKeysDown(ModifierKeys.Control | ModifierKeys.Shift);
            }
        }
        /// <summary>
        /// HasFlag needs every bit of modifier to be held. With Ctrl and Shift down, Control|Shift
        /// gives true but Alt|Control|Shift gives false. Passing None always gives true.
        /// </summary>
        public static bool IsAllModifierKeyDown(ModifierKeys modifier)
        {
            return Keyboard.Modifiers.HasFlag(modifier);
        }
        public static bool IsAllModifierKeyDown()
        {
            return KeyboardHelper.IsAllModifierKeyDown(ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift);
        }
        public static bool IsAnyModifierKeysDown(ModifierKeys modifier)
        {
            // True if at least one of the given bits is held; with only Shift down, Control|Shift
            // gives true.
            return (Keyboard.Modifiers & modifier) != 0;
        }
        public static bool IsAnyModifierKeysDown()
        {
            return Keyboard.Modifiers != 0;
        }
        private static bool IsNoneModeifer()
        {
            return Keyboard.Modifiers== ModifierKeys.None;
        }
        /// <summary>
        /// Only A to Z count, and only with no modifier held, so Shift+A or Ctrl+A is not a letter.
        /// </summary>
        public static bool IsLetter(this KeyEventArgs e)
        {
            return e.Key >= Key.A && e.Key <= Key.Z && IsNoneModeifer();
        }

        public static bool IsSpace(this KeyEventArgs e)
        {
            return e.Key == Key.Space && IsNoneModeifer();
        }
        public static bool IsText(this KeyEventArgs e)
        {
            return e.IsLetter() || e.IsNumber().Item1 || e.IsSpace();
        }
        /// <summary>
        /// Keys that are modifiers in their own right, with left and right variants listed
        /// separately, plus Key.System.
        /// </summary>
        private static readonly Key[] _modifiers = {Key.System,  Key.LeftAlt, Key.LeftCtrl, Key.LeftShift, Key.RightAlt, Key.RightCtrl, Key.RightShift };
        public static bool IsModifiers(this KeyEventArgs e)
        {
            return _modifiers.Contains(e.Key);
        }


        /// <summary>
        /// Maps top-row and numpad digits to 0 to 9 by their offset from the first key of each
        /// range; for example, NumPad7 minus NumPad0 gives 7. Any other key yields -1.
        /// </summary>
        private static int GetNumber(this KeyEventArgs e)
        {
            int n = -1;

            if (e.Key >= Key.D0 && e.Key <= Key.D9)
            {
                n = e.Key - Key.D0;
            }
            else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                n = e.Key - Key.NumPad0;
            }

            return n;
        }


        /// <summary>
        /// The held modifiers must equal modifier exactly, so Ctrl+Shift+3 fails a Control check.
        /// The digit is returned even when the flag is false.
        /// </summary>
        private static (bool, int) IsModifier_Number(this KeyEventArgs e, ModifierKeys modifier)
        {
            int n = e.GetNumber();
            bool match = n != -1 && modifier == Keyboard.Modifiers;
            return (match, n);
        }
        /// <summary>
        /// Matches when the held modifiers equal any one of the given sets. Called with no
        /// arguments, Any is false, so the flag is always false.
        /// </summary>
        public static (bool, int) IsMacth_Number(this KeyEventArgs e, params ModifierKeys[] modifiers)
        {
            int n = e.GetNumber();
            bool match = n != -1 && modifiers.Any(x => x == Keyboard.Modifiers);
            return (match, n);
        }
        public static (bool, int) IsCtrl_Number(this KeyEventArgs e)
        {
            return e.IsModifier_Number(ModifierKeys.Control);
        }
        public static (bool, int) IsAlt_Number(this KeyEventArgs e)
        {
            return e.IsModifier_Number(ModifierKeys.Alt);
        }
        /// <summary>
        /// Passing None means a digit counts only with no modifier held at all.
        /// </summary>
        public static (bool, int) IsNumber(this KeyEventArgs e)
        {
            return e.IsModifier_Number(ModifierKeys.None);
        }

        private static bool IsKey(this KeyEventArgs e, Key key)
        {
            // Shared by the single-key checks below, so Shift+Enter or Ctrl+Up is rejected.
            return e.Key == key && IsNoneModeifer();
        }
        public static bool IsEnter(this KeyEventArgs e)
        {
            return e.IsKey(Key.Enter);
        }
        public static bool IsArrowUp(this KeyEventArgs e)
        {
            return e.IsKey(Key.Up);
        }
        public static bool IsArrowDown(this KeyEventArgs e)
        {
            return e.IsKey(Key.Down);
        }

    }
}
