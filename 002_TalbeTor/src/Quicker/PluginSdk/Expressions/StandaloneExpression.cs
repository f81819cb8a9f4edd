/*
 * Evaluates strings whose prefix picks the mode: $= runs the rest as code through
 * ExpressionEngineBridge, $$ fills {key} placeholders with values, and anything else comes back
 * unchanged. Parameters come straight from the argument when it is already a string-to-object
 * dictionary, and otherwise from ExpressionParamExtensions.ToParamDict. The {[cliptext]}
 * placeholder is filled from GetClipText, or from the clipboard. Execute wraps ExecuteOrThrow and
 * records any failure in the shared LastError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace Quicker.PluginSdk.Expressions
{
    public static class StandaloneExpression
    {
        /// <summary>
        /// Optional source of clip text. When it is unset or returns null, the system clipboard is
        /// read instead.
        /// </summary>
        public static Func<string> GetClipText { get; set; }


        public enum ExpressionKind
        {
            None,

            Interpolation,

            Expression
        }

        /// <summary>
        /// Checks $= before $$. For "$=1+2" the body is "1+2" and kind is Expression. A string with
        /// neither prefix is returned as is with kind None.
        /// </summary>
        public static string StripPrefix(string expression, out ExpressionKind kind)
        {
            if (expression.StartsWith("$="))
            {
                kind = ExpressionKind.Expression;
                return expression.Substring(2);
            }
            if (expression.StartsWith("$$"))
            {
                kind = ExpressionKind.Interpolation;
                return expression.Substring(2);
            }
            kind = ExpressionKind.None;
            return expression;
        }
        public static Exception LastError
        {
            get;
            private set;
        }

        /// <summary>
        /// LastError is static and shared by all callers, so it reflects only the latest call; a
        /// successful call clears it.
        /// </summary>
        public static object Execute(string expression, object param)
        {
            try
            {
                var result = ExecuteOrThrow(expression, param);
                LastError = null;
                return result;
            }
            catch (Exception error)
            {
                LastError = error;
                return null;
            }
        }

        public static object ExecuteOrThrow(string expression, object param)
        {
            string body = StripPrefix(expression, out var kind);
            switch (kind)
            {
                case ExpressionKind.None:
                    return body;
                case ExpressionKind.Interpolation:
                    return Interpolate(body, param);
                case ExpressionKind.Expression:
                    return ExecuteWithQVar(body, param);
                default:
                    return body;
            }
        }

        public static object ExecuteWithQVar(string exp, object param)
        {
            // Each {key} found in the text becomes an identifier v_key bound to its value. For
            // example, "{a}+1" with a=2 becomes "v_a+1" with v_a=2, so values reach the engine as
            // variables rather than as spliced text. Presence is tested against the original text,
            // not the rewritten one.
            var code = new StringBuilder(exp);
            var variables = new Dictionary<string, object>();
            var values = (param as IDictionary<string, object>) ?? ExpressionParamExtensions.ToParamDict(param);
            if (exp.Contains("{[cliptext]}"))
            {
                code.Replace("{[cliptext]}", "vv_cliptext");
                variables.Add("vv_cliptext", ResolveClipText());
            }
            foreach (var pair in values)
            {
                string placeholder = "{" + pair.Key + "}";
                if (exp.Contains(placeholder))
                {
                    string name = "v_" + pair.Key;
                    code.Replace(placeholder, name);
                    variables[name] = pair.Value;
                }
            }
            return ExpressionEngineBridge.Execute(code.ToString(), variables);
        }
        public static string Interpolate(string exp, object param)
        {
            var values = (param as IDictionary<string, object>) ?? ExpressionParamExtensions.ToParamDict(param);
            // A key with no value keeps its braces, so "{x}" stays "{x}" when x is not supplied.
            return VarKeyMatchRegex.Replace(exp, match =>
            {
                string key = match.Groups[1].Value;
                if (key == "[cliptext]")
                {
                    return ResolveClipText();
                }
                if (values.TryGetValue(key, out var value))
                {
                    return ExpressionParamExtensions.VarValueToString(value);
                }
                return match.Value;
            });
        }

        private static string ResolveClipText()
        {
            return GetClipText?.Invoke() ?? Clipboard.GetText();
        }
        /// <summary>
        /// Matches one brace pair whose content is non-empty and contains no {, } or ^. In nested
        /// braces only the innermost pair matches, so "{a{b}}" matches "{b}".
        /// </summary>
        private static readonly Regex VarKeyMatchRegex = new Regex("\\{([^}^{]+)\\}", RegexOptions.Compiled);
    }
}
