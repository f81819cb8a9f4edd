// Stand-in for the Z.Expressions evaluator that the host ships (the real package needs a paid
// licence): the code is handed on to DynamicExpresso, with dictionaries and registered locals
// as typed variables and registered types as known types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DynamicExpresso;

namespace Z.Expressions
{
    public static class EvalManager
    {
        public static EvalContext DefaultContext { get; } = new EvalContext();
    }

    public class EvalContext
    {
        private static readonly Regex Declaration = new Regex(@"^\s*[A-Za-z_][\w.<>\[\]]*\s+(@?[\p{L}_]\w*)\s*;?\s*$");
        private readonly Dictionary<string, object> _locals = new Dictionary<string, object>();
        private readonly List<Type> _types = new List<Type>();

        public object Execute(string code, params object[] parameters)
        {
            // A bare "<type> <name>" declares a variable and has no value; only a valid
            // identifier that is not a keyword passes.
            var declaration = Declaration.Match(code ?? string.Empty);
            if (declaration.Success)
            {
                var name = declaration.Groups[1].Value;
                if (name.StartsWith("@") || !Microsoft.CSharp.CSharpCodeProvider.CreateProvider("C#").IsValidIdentifier(name))
                    throw new ArgumentException("Invalid variable name: " + name);
                return null;
            }
            var interpreter = new Interpreter();
            foreach (var type in _types) interpreter.Reference(type);
            foreach (var local in _locals) SetVariable(interpreter, local.Key, local.Value);
            foreach (var dictionary in parameters.OfType<IDictionary>())
                foreach (DictionaryEntry entry in dictionary) SetVariable(interpreter, entry.Key.ToString(), entry.Value);
            return interpreter.Eval(code);
        }

        private static void SetVariable(Interpreter interpreter, string name, object value) =>
            interpreter.SetVariable(name, value, value?.GetType() ?? typeof(object));

        public EvalContext RegisterAssembly(params Assembly[] assemblies)
        {
            foreach (var assembly in assemblies) RegisterType(assembly.GetExportedTypes());
            return this;
        }

        public EvalContext RegisterNamespace(Assembly assembly, string name)
        {
            RegisterType(assembly.GetExportedTypes().Where(t => t.Namespace == name).ToArray());
            return this;
        }

        public EvalContext RegisterType(params Type[] types)
        {
            _types.AddRange(types.Where(t => !t.IsGenericTypeDefinition && !_types.Contains(t)));
            return this;
        }

        public EvalContext RegisterLocalVariable(string name, object value)
        {
            _locals[name] = value;
            return this;
        }

        public EvalContext UnregisterLocalVariable(params string[] names)
        {
            foreach (var name in names) _locals.Remove(name);
            return this;
        }
    }
}
