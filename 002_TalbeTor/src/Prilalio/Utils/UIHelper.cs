using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Prilalio.Utils
{
    public static class UIHelper
    {
        /// <summary>
        /// Does what a mouse click does: raises Click and runs the button's command.
        /// </summary>
        public static void TriggerClick(Button button)
        {
            if (button == null)
            {
                return;
            }
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
            if (button.Command?.CanExecute(button.CommandParameter) == true)
            {
                button.Command.Execute(button.CommandParameter);
            }
        }
    }
}
