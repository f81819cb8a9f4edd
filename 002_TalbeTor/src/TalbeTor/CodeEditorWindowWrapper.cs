/*
 * Wraps Quicker.View.CodeEditorWindow by reflection in two variants. CodeEditorWindowWrapper
 * creates the window with its own action-variable list and finds the textEditor and LbVariables
 * elements by name. It centers the window, shows it in the taskbar and makes the variable list a
 * GongSolutions drag source and drop target. AddVariable then records each variable twice: in the
 * window's ExpressionInputParam collection and in that action-variable list.
 * CodeEditorWindowWrapper1 either creates a window with a null list or wraps an existing one, and
 * exposes its editor and Text property.
 */
using Prilalio.Utils.Extension;
using ICSharpCode.AvalonEdit;
using Quicker.Common.Vm.Expression;
using Quicker.Domain.Actions.X.Storage;
using Quicker.Public.Actions;
using Quicker.Utilities._3rd;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TalbeTor
{
    #region wrapper

    public class CodeEditorWindowWrapper : ReflectionWindowWrapper
    {
        public static Type Type_CodeEditorWindow = Type.GetType("Quicker.View.CodeEditorWindow, Quicker");
        protected override Type GetObjectType() => Type_CodeEditorWindow;

        protected readonly TextEditor _textEditor;
        private readonly ListBox _theVarListBox;
        protected readonly IList _actionVarList;
        public CodeEditorWindowWrapper()
        {
            // The same list instance goes to the window constructor and is later appended to by
            // AddVariable, so AddVariable's additions land in the object the window was given.
            _actionVarList = new List<ActionVariable>();
            _theWindow = (Window)CreateIstance(new object[] { _actionVarList, true, "" });
            _textEditor = (TextEditor)_theWindow.FindName("textEditor");
            _theWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _theWindow.ShowInTaskbar = true;
            _theVarListBox = (ListBox)_theWindow.FindName("LbVariables");

            _theVarListBox.SetValue(UIElement.AllowDropProperty, true);
            _theVarListBox.SetValue(GongSolutions.Wpf.DragDrop.DragDrop.IsDragSourceProperty, true);
            _theVarListBox.SetValue(GongSolutions.Wpf.DragDrop.DragDrop.IsDropTargetProperty, true);


        }


        public bool AddVariable(string key, object dValue = null)
        {
            var type = VarHelper.ObjectToVarType(dValue);
            return AddVariable(type, key, dValue);
        }

        public bool AddVariable(VarType type, string key, object dValue = null)
        {
            if (!VarHelper.IsVaildVarKey(key))
            {
                return false;
            }
            // The expression entry gets the default text, while the action variable gets only type
            // and key. A key rejected by IsVaildVarKey adds to neither list.
            VariableList.Add(VarHelper.CreateExpressionVar(type, key, ConvertObjectToDefalutString(dValue)));
            _actionVarList.Add(VarHelper.CreateActionVar(type, key));
            return true;
        }

        /// <summary>
        /// A string sequence is joined with CRLF, so {"a","b"} gives "a\r\nb". A plain string comes
        /// back unchanged. Null and every other value, numbers included, give "".
        /// </summary>
        protected string ConvertObjectToDefalutString(object value)
        {
            if (value is IEnumerable<string> strings)
            {
                return strings.JoinToString("\r\n");
            }
            if (value is string s)
            {
                return s;
            }
            return "";
        }

        /// <summary>
        /// Located by field type on the wrapped window, so it depends on that window holding a
        /// field of exactly this collection type.
        /// </summary>
        public IList VariableList => (IList)GetFieldByType(typeof(FullyObservableCollection<ExpressionInputParam>));


    }

    public class CodeEditorWindowWrapper1 : ReflectionWindowWrapper
    {
        public static Type Type_CodeEditorWindow = Type.GetType("Quicker.View.CodeEditorWindow, Quicker");
        protected override Type GetObjectType() => Type_CodeEditorWindow;

        private readonly TextEditor _textEditor;

        public CodeEditorWindowWrapper1()
        {
            _theWindow = (Window)CreateIstance(new object[] { null, true, "" });
            // Unlike the cast in the other wrapper, as leaves _textEditor null instead of throwing
            // when the element is missing or not a TextEditor.
            _textEditor = _theWindow.FindName("textEditor") as TextEditor;
        }

        public TextEditor TextEditor => _textEditor;

        /// <summary>
        /// Wraps a window that already exists instead of creating one.
        /// </summary>
        public CodeEditorWindowWrapper1(Window win)
        {
            Construct(win);
            _textEditor = win.FindName("textEditor") as TextEditor;
        }
        public string Text
        {
            get => (string)GetProperty();
            set => SetProperty(value);
        }

    }
    #endregion
}
