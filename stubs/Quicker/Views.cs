// Stand-in for the automation host Quicker (a whole host program, not rebuilt): the host windows
// and controls that plug-ins look into, built in code with the names the host gives their parts.
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using Newtonsoft.Json;
using Quicker.Common;
using Quicker.Common.Vm.Expression;
using Quicker.Domain;
using Quicker.Domain.Actions.X;
using Quicker.Domain.Actions.X.Storage;
using Quicker.Utilities._3rd;

namespace Quicker.View
{
    public class CodeEditorWindow : Window
    {
        private readonly FullyObservableCollection<ExpressionInputParam> _variables = new FullyObservableCollection<ExpressionInputParam>();
        private readonly TextEditor _textEditor = new TextEditor();

        public CodeEditorWindow(IList<ActionVariable> variables, bool b, string s)
        {
            var list = new ListBox { ItemsSource = _variables, DisplayMemberPath = nameof(ExpressionInputParam.Key) };
            NameScope.SetNameScope(this, new NameScope());
            RegisterName("textEditor", _textEditor);
            RegisterName("LbVariables", list);
            Content = new DockPanel { Children = { list, _textEditor } };
            _textEditor.Text = s;
        }

        public string Text
        {
            get => _textEditor.Text;
            set => _textEditor.Text = value;
        }
    }

    public class TextWindow : Window
    {
        public TextWindow(string text)
        {
            var editor = new TextEditor { Text = text };
            NameScope.SetNameScope(this, new NameScope());
            RegisterName("TheText", editor);
            Content = editor;
        }
    }

    public class PopupWindow : Window
    {
        public PopupWindow()
        {
            var toggleLock = new Button { Content = "Lock" };
            var pin = new Button { Content = "Pin" };
            toggleLock.Click += (s, e) => IsLocked = !IsLocked;
            pin.Click += (s, e) => Topmost = !Topmost;
            var tools = new MenuItem { Header = "工具" };
            tools.Items.Add(new MenuItem { Header = "Settings" });
            var mainMenu = new ContextMenu();
            mainMenu.Items.Add(tools);
            NameScope.SetNameScope(this, new NameScope());
            RegisterName("BtnToggleLock", toggleLock);
            RegisterName("BtnPin", pin);
            RegisterName("MainContextMenu1", mainMenu);
            Resources["NotifierContextMenu"] = new ContextMenu();
            ContextMenu = mainMenu;
            Content = new StackPanel { Children = { toggleLock, pin } };
        }

        public bool IsLocked { get; set; }
    }
}

namespace Quicker.View.Controls
{
    public class IconControl : Control
    {
        public string Icon { get; set; }
    }
}

namespace Quicker.View.X.Controls
{
    public class SubProgramEditor : UserControl
    {
        private readonly ListBox LbVariables = new ListBox { SelectionMode = SelectionMode.Extended };

        public SubProgramEditor() => Content = LbVariables;
    }

    public class VariableListControl : UserControl
    {
        private readonly ListBox LbVariables = new ListBox { SelectionMode = SelectionMode.Extended };

        public VariableListControl() => Content = LbVariables;
    }
}

namespace Quicker.View.X
{
    public class ActionDesignerWindow : Window
    {
        private readonly ActionItem _item;
        private readonly Controls.SubProgramEditor SubProgramEditor = new Controls.SubProgramEditor();
        private readonly Controls.VariableListControl VariableListControl = new Controls.VariableListControl();

        public ActionDesignerWindow(ActionItem item)
        {
            _item = item;
            Action = JsonConvert.DeserializeObject<XAction>(item.Data ?? "{}");
            var save = new Button { Content = "Save" };
            save.Click += BtnSave_Click;
            NameScope.SetNameScope(this, new NameScope());
            RegisterName("BtnSave", save);
            Content = new StackPanel { Children = { save, SubProgramEditor, VariableListControl } };
        }

        public XAction Action { get; set; }

        public IEnumerable VariableList => Action?.Variables;

        private bool CheckIfCanSave() => Action != null;

        private void BtnSave_Click(object sender, RoutedEventArgs e) => Save();

        private void Save()
        {
            if (!CheckIfCanSave()) return;
            _item.Data = JsonConvert.SerializeObject(Action);
            _item.LastEditTimeUtc = System.DateTime.UtcNow;
            AppState.Records.Add($"save {_item.Id}");
        }

        private void AddVariable(ActionVariable variable) => Action.Variables.Add(variable);

        private void RemoveVariable(ActionVariable variable) => Action.Variables.Remove(variable);

        private void AddStep(ActionStep step) => Action.Steps.Add(step);

        /// <summary>Reloads the view from <see cref="Action"/>.</summary>
        private void RefreshView() => Title = _item.Title + " (" + Action?.Steps?.Count + ")";
    }
}

namespace Quicker.Utilities.UI.Behaviors
{
    public static class RegisterHWndBehavior
    {
        public static readonly DependencyProperty IsEnabledlProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(RegisterHWndBehavior), new PropertyMetadata(false));
    }
}
