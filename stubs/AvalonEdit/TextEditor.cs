// Stand-in for the AvalonEdit code editor control that the host ships (no registry serves the
// build the host uses): a plain control that holds the edited text.
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : Control
    {
        public string Text { get; set; }
    }
}
