// Stand-in for the automation host Quicker (a whole host program, not rebuilt): the host windows
// and controls that plug-ins look into, built in code with the names the host gives their parts.
// The popup window is the host's main window: it opens the designer on what the host is asked to edit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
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
            AppState.EditRequested += OpenDesigner;
            Closed += (s, e) => AppState.EditRequested -= OpenDesigner;
        }

        public bool IsLocked { get; set; }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            AppState.MainWinHandle = new WindowInteropHelper(this).Handle;
        }

        private void OpenDesigner(object target) => Dispatcher.Invoke(() =>
            (target is SubProgram sub ? new X.ActionDesignerWindow(sub) : new X.ActionDesignerWindow((ActionItem)target)).Show());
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

        internal void ShowVariables(IEnumerable variables) => LbVariables.ItemsSource = variables;
    }

    public class VariableListControl : UserControl
    {
        private readonly ListBox LbVariables = new ListBox { SelectionMode = SelectionMode.Extended };

        public VariableListControl() => Content = LbVariables;

        internal void ShowVariables(IEnumerable variables) => LbVariables.ItemsSource = variables;
    }
}

namespace Quicker.View.X
{
    public class ActionDesignerWindow : Window
    {
        private readonly object _target;
        private readonly string _name;
        private readonly Controls.SubProgramEditor SubProgramEditor = new Controls.SubProgramEditor();
        private readonly Controls.VariableListControl VariableListControl = new Controls.VariableListControl();

        public ActionDesignerWindow(ActionItem item) : this(item, item.Title, item.Data)
        {
        }

        public ActionDesignerWindow(SubProgram sub) : this(sub, sub.Name, JsonConvert.SerializeObject(new { sub.Steps, sub.Variables, sub.SubPrograms }))
        {
        }

        /// <summary>Edits a copy of the target's steps and variables; saving writes them back.</summary>
        private ActionDesignerWindow(object target, string name, string data)
        {
            _target = target;
            _name = name;
            Action = JsonConvert.DeserializeObject<XAction>(data ?? "{}");
            var save = new Button { Content = "Save" };
            save.Click += BtnSave_Click;
            NameScope.SetNameScope(this, new NameScope());
            RegisterName("BtnSave", save);
            // A sub-program shows its variables in the sub-program editor, an action in the variable list.
            (target is SubProgram ? (UIElement)VariableListControl : SubProgramEditor).Visibility = Visibility.Collapsed;
            Content = new StackPanel { Children = { save, SubProgramEditor, VariableListControl } };
            RefreshView();
        }

        public XAction Action { get; set; }

        public IEnumerable VariableList => Action?.Variables;

        private bool CheckIfCanSave() => Action != null;

        private void BtnSave_Click(object sender, RoutedEventArgs e) => Save();

        private void Save()
        {
            if (!CheckIfCanSave()) return;
            if (_target is SubProgram sub)
            {
                sub.Steps = Action.Steps;
                sub.Variables = Action.Variables;
                sub.SubPrograms = Action.SubPrograms;
                sub.LastEditTimeUtc = DateTime.UtcNow;
                AppState.Records.Add($"save subprogram {sub.Id}");
                return;
            }
            var item = (ActionItem)_target;
            item.Data = JsonConvert.SerializeObject(Action);
            item.LastEditTimeUtc = DateTime.UtcNow;
            AppState.Records.Add($"save {item.Id}");
        }

        private void AddVariable(ActionVariable variable) => Action.Variables.Add(variable);

        private void RemoveVariable(ActionVariable variable) => Action.Variables.Remove(variable);

        private void AddStep(ActionStep step) => Action.Steps.Add(step);

        /// <summary>Reloads the view from <see cref="Action"/>.</summary>
        private void RefreshView()
        {
            Title = _name + " (" + Action?.Steps?.Count + ")";
            SubProgramEditor.ShowVariables(Action?.Variables);
            VariableListControl.ShowVariables(Action?.Variables);
        }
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
