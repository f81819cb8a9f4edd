using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace Quicker.PluginSdk.Expressions
{
    public static class StandaloneExpression
    {
        public static Func<string> GetClipText { get; set; }


        public enum ExpressionKind
        {
            None,

            Interpolation,

            Expression
        }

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

        public static object Execute(string expression, object param)
        {
            object result;
            try
            {
                result = StandaloneExpression.ExecuteOrThrow(expression, param);
                StandaloneExpression.LastError = null;
            }
            catch (Exception lastError)
            {
                StandaloneExpression.LastError = lastError;
                result = null;
            }
            return result;
        }

        public static object ExecuteOrThrow(string expression, object param)
        {
            StandaloneExpression.ExpressionKind kind;
            string expression2 = StandaloneExpression.StripPrefix(expression, out kind);
            object result;
            switch (kind)
            {
                case StandaloneExpression.ExpressionKind.None:
                    result = expression2;
                    break;
                case StandaloneExpression.ExpressionKind.Interpolation:
                    result = StandaloneExpression.Interpolate(expression2, param);
                    break;
                case StandaloneExpression.ExpressionKind.Expression:
                    result = StandaloneExpression.ExecuteWithQVar(expression2, param);
                    break;
                default:
                    result = expression2;
                    break;
            }
            return result;
        }

        public static object ExecuteWithQVar(string exp, object param)
        {
            var stringBuilder = new System.Text.StringBuilder(exp);
            var dictionary = new Dictionary<string, object>();
            var dictionary2 = (param as IDictionary<string, object>) ?? ExpressionParamExtensions.ToParamDict(param);
            if (exp.Contains("{[cliptext]}"))
            {
                stringBuilder.Replace("{[cliptext]}", "vv_cliptext");
                dictionary.Add("vv_cliptext", ResolveClipText());
            }
            foreach (var current in dictionary2)
            {
                string text = "{" + current.Key + "}";
                if (exp.Contains(text))
                {
                    string text2 = "v_" + current.Key;
                    stringBuilder.Replace(text, text2);
                    dictionary[text2] = current.Value;
                }
            }
            var eval = ExpressionEngineBridge.Execute(stringBuilder.ToString(), dictionary);
            return eval;
        }
        public static string Interpolate(string exp, object param)
        {
            var dictp = (param as IDictionary<string, object>) ?? ExpressionParamExtensions.ToParamDict(param);
            string result = StandaloneExpression.VarKeyMatchRegex.Replace(exp, delegate (Match match)
            {
                string value = match.Value;
                string value2 = match.Groups[1].Value;
                string result2;
                if (value2 == "[cliptext]")
                {
                    result2 = ResolveClipText();
                    return result2;
                }
                object t;
                if (dictp.TryGetValue(value2, out t))
                {
                    result2 = ExpressionParamExtensions.VarValueToString(t);
                    return result2;
                }
                result2 = value;
                return result2;
            });
            return result;
        }

        private static string ResolveClipText()
        {
            return StandaloneExpression.GetClipText?.Invoke() ?? Clipboard.GetText();
        }
        private static readonly Regex VarKeyMatchRegex = new Regex("\\{([^}^{]+)\\}", RegexOptions.Compiled);
    }
}
