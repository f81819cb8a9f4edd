/*
 * Reflection-based wrappers around objects that are reached by type name at run time, mostly the
 * host's WPF windows and controls. ReflectionObjectWrapper is the base: subclasses say which
 * object and type they wrap, and its helpers take the member name from the calling property or
 * method through CallerMemberName. The window and control subclasses check the exact runtime type
 * before storing an instance, while ReflectStaticClassWrapper wraps no instance and reaches static
 * members. QuickerWindowWrapper turns a window handle into a wrapper and finds the text editor
 * inside known host windows. QuickerUtils runs a host expression through the plugin SDK.
 */
using Prilalio.Utils;
using ICSharpCode.AvalonEdit;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace TalbeTor
{
    public static class QuickerUtils
    {
        public static object RunExpression(string exp, object param = null)
        {
            return global::Quicker.PluginSdk.Expressions.StandaloneExpression.Execute(exp, param);
        }
    }

    public class QuickerWindowWrapper : ReflectionWindowWrapper
    {
        /// <summary>
        /// Type.GetType returns null when the type can't be resolved, in which case the comparisons
        /// in GetTextEditor simply never match.
        /// </summary>
        static readonly Type TypeCodeEditorWindow = Type.GetType("Quicker.View.CodeEditorWindow, Quicker");
        static readonly Type TypeTextWindow = Type.GetType("Quicker.View.TextWindow, Quicker");

        protected override Type GetObjectType()
        {
            return typeof(Window);
        }
        /// <summary>
        /// Stores the window without the type check in Construct(Window), so any Window can be
        /// wrapped.
        /// </summary>
        public QuickerWindowWrapper(Window win)
        {
            _theWindow = win;
        }
        public TextEditor GetTextEditor()
        {
            var type = _theWindow.GetType();
            // Exact type equality is used, so subclasses of these windows fall through to null.
            if (type == TypeCodeEditorWindow)
            {
                return (new CodeEditorWindowWrapper1(_theWindow)).TextEditor;
            }
            else if (type == TypeTextWindow)
            {
                // In a text window the editor is found by its element name "TheText"; a missing
                // element or another type also gives null.
                return _theWindow.FindName("TheText") as TextEditor;
            }
            else
            {
                return null;
            }
        }
        public static QuickerWindowWrapper FromHandle(IntPtr handle)
        {
            // Returns null when WindowHelper.TryGetWindow returns null for the handle.
            var win = WindowHelper.TryGetWindow(handle);
            if (win != null)
            {
                return new QuickerWindowWrapper(win);
            }
            else
            {
                return null;
            }
        }
    }
    public abstract class ReflectionWindowWrapper : ReflectionObjectWrapper
    {
        /// <summary>
        /// Resolved by name from the host assembly once, when the class is initialised;
        /// SetIsEnabledProperty reads a field from it.
        /// </summary>
        public static Type TYPE_RegisterHWndBehavior = Type.GetType("Quicker.Utilities.UI.Behaviors.RegisterHWndBehavior, Quicker");
        protected Window _theWindow;
        protected override object GetReferenceObject()
        {
            return _theWindow;
        }
        public Window GetWindow()
        {
            return _theWindow;
        }
        /// <summary>
        /// Creates the window from GetObjectType through Activator, so that type needs a
        /// parameterless constructor.
        /// </summary>
        protected void Construct()
        {
            _theWindow = (Window)CreateIstance();
        }

        protected void Construct(Window win)
        {
            // A null window has no type, so it fails this check too; only an exact type match is
            // stored.
            if (win?.GetType() != GetObjectType())
            {
                throw new ArgumentException($"window 类型不是{GetObjectType()}");
            }
            _theWindow = win;
        }
        protected void Construct(IntPtr handle)
        {
            var win = WindowHelper.GetWindow(handle);
            Construct(win);
        }
        protected void SetCanUseQuicker()
        {
            SetIsEnabledProperty(_theWindow, true);
        }
        public static void SetIsEnabledProperty(Window win, bool value = true)
        {
            // The field name "IsEnabledlProperty" is used exactly as spelled here; because it is
            // static, the window passed to GetValue is ignored.
            var dpField = TYPE_RegisterHWndBehavior.GetField("IsEnabledlProperty");
            var dp = (DependencyProperty)dpField.GetValue(win);
            // When the field holds no DependencyProperty, the window is left unchanged.
            if (dp != null)
            {
                win.SetValue(dp, value);
            }
        }
        protected void SetOwner(Window owner)
        {
            // The owner decides the startup position, so SetOwner has to run before the window is
            // shown for the placement to apply.
            _theWindow.WindowStartupLocation = (owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner);
            _theWindow.Owner = owner;
        }
        public void ShowDialog(Window owner)
        {
            SetOwner(owner);
            // Blocks until the dialog closes.
            _theWindow.ShowDialog();
        }
        protected void DoActionOnLoaded(Action action)
        {
            // Runs the action at once if the window is already loaded; otherwise it runs once on
            // the first Loaded event.
            if (_theWindow.IsLoaded)
            {
                action.Invoke();
            }
            else
            {
                _theWindow.Loaded += OnLoaded;
            }

            void OnLoaded(object sender, RoutedEventArgs e)
            {
                action.Invoke();
                // Unsubscribing after the first run keeps the action from repeating if Loaded
                // fires again.
                _theWindow.Loaded -= OnLoaded;
            }
        }
    }
    public abstract class ReflectionControlWrapper : ReflectionObjectWrapper
    {
        protected Control _theControl;
        public Control GetControl()
        {
            return _theControl;
        }
        public Window GetParentWindow()
        {
            // Returns null when the control is not placed in a window.
            return Window.GetWindow(_theControl);
        }
        protected override object GetReferenceObject()
        {
            return _theControl;
        }
        protected void Construct()
        {
            _theControl = (Control)CreateIstance();
        }
        protected void Construct(Control control)
        {
            // Same exact-type rule as the window wrapper; a null control also throws.
            if (control?.GetType() != GetObjectType())
            {
                throw new ArgumentException($"control 类型不是{GetObjectType()}");
            }
            _theControl = control;
        }
    }
    public abstract class ReflectionGenericClassWrapper<T> : RefelectionSimpleObjectWrapper
    {
        protected abstract Type GetGenericType();
        protected override Type GetObjectType()
        {
            // Closes the open generic type over T; for example, if GetGenericType returns List<>
            // and T is int, the wrapped type is List<int>.
            return GetGenericType().MakeGenericType(typeof(T));
        }
    }
    public abstract class ReflectStaticClassWrapper : ReflectionObjectWrapper
    {
        protected MethodInfo GetNonPublicStaticMenthodByType(Type type)
        {
            // Returns the first non-public static method of the wrapped type whose return type
            // equals the argument exactly, or null if none matches.
            var members = GetObjectType().GetMethods(BindingFlags.Static | BindingFlags.NonPublic);
            return members.FirstOrDefault(x => x.ReturnType == type);
        }

        protected override object GetProperty([CallerMemberName] string name = null)
        {
            // Reads the static property named after the caller; passing null as the target is what
            // makes the static read work.
            return GetObjectType().GetProperty(name).GetValue(null);
        }
        protected override object GetReferenceObject()
        {
            // There is no instance, so Obj is null and the base helpers that pass Obj reach static
            // members.
            return null;
        }
    }

    public abstract class ReflectionObjectWrapper
    {
        protected abstract object GetReferenceObject();
        protected abstract Type GetObjectType();

        public object Obj => GetReferenceObject();
        public Type ObjType => GetObjectType();

        protected object CreateIstance(params object[] param)
        {
            return Activator.CreateInstance(GetObjectType(), param);
        }
        /// <summary>
        /// Reads the property named after the calling member; with "as T", a value of another type
        /// comes back as null.
        /// </summary>
        protected virtual T GetProperty<T>([CallerMemberName] string name = null) where T : class
        {
            return GetObjectType().GetProperty(name).GetValue(Obj) as T;
        }

        protected void SetProperty(object value, [CallerMemberName] string name = null)
        {
            // If the wrapped type has no such property, the write is silently skipped.
            GetObjectType().GetProperty(name)?.SetValue(Obj, value);
        }

        protected virtual object GetProperty([CallerMemberName] string name = null)
        {
            // Unlike the generic overload, this one goes through ReflectionHelper.GetPValue on the
            // reference object.
            return ReflectionHelper.GetPValue(GetReferenceObject(), name);
        }


        protected T CallMethod<T>(object[] paramters = null, [CallerMemberName] string name = null) where T : class
        {
            // Returns null both when no public method has that name and when the result isn't a T.
            return GetObjectType().GetMethod(name)?.Invoke(Obj, paramters) as T;
        }
        protected object CallMethod(object[] paramters = null, [CallerMemberName] string name = null)
        {
            return GetObjectType().GetMethod(name)?.Invoke(Obj, paramters);
        }
        protected object GetField([CallerMemberName] string name = null)
        {
            return ReflectionHelper.GetField<object>(Obj, name);
        }
        protected object GetFieldByType(Type type)
        {
            return ReflectionHelper.GetFirstFiledByType(Obj, type);
        }
        public void PopulateWithObject(object obj)
        {
            ReflectionHelper.SetObjectWithObject(this, obj);
        }
    }
    public abstract class RefelectionSimpleObjectWrapper : ReflectionObjectWrapper
    {
        protected object _theObj;
        protected override object GetReferenceObject()
        {
            return _theObj;
        }
        public void Construct()
        {
            _theObj = CreateIstance();
        }

        public void Construct(object obj)
        {
            // Only an instance of exactly the wrapped type is accepted; a subclass instance
            // throws.
            if (obj.GetType() != GetObjectType())
            {
                throw new ArgumentException($"对象类型不是{GetObjectType()}");
            }
            _theObj = obj;
        }
    }
}
