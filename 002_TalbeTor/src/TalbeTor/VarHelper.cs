/*
 * Helpers for building action and expression variables and mapping runtime values to the host's
 * variable types. CopyVars puts a list of variables on the clipboard both as plain placeholders
 * and, in the host's steps format, as a one-step program that declares them. IsVaildVarKey tests a
 * key by evaluating a declaration with it through Z.Expressions.
 */
using Prilalio.Utils.Extension;
using Quicker.Common.Vm.Expression;
using Quicker.Domain.Actions.X.Storage;
using Quicker.Public.Actions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Z.Expressions;

namespace TalbeTor
{
    public static class VarHelper
    {
        /// <summary>
        /// Lookups use the exact runtime type, so subclasses or other generic closures, such as
        /// Dictionary&lt;string,string&gt;, are not found here.
        /// </summary>
        static readonly IDictionary<Type, VarType> _varTypes = new Dictionary<Type, VarType>()
        {
            { typeof(string), VarType.String },
            { typeof(int), VarType.Int },
            { typeof(long), VarType.Int },
            { typeof(float), VarType.Number },
            { typeof(double), VarType.Number },
            { typeof(DateTime), VarType.DateTime },
            { typeof(List<string>), VarType.List },
            { typeof(Dictionary<string,object>), VarType.Dictionary }
        };

        /// <summary>
        /// A program with no variables and one comment step; CopyVars fills in its variables and
        /// the comment text.
        /// </summary>
        static readonly string StepDtoTemplate = "{\"Variables\":[],\"Steps\":[{\"StepRunnerKey\":\"sys:comment\",\"InputParams\":{\"note\":{\"VarKey\":null,\"Value\":\"\"}},\"OutputParams\":{},\"IfSteps\":null,\"ElseSteps\":null,\"Note\":\"\",\"Disabled\":false,\"Collapsed\":false}],\"SubPrograms\":[]}";
        public static object CreateActionVar(VarType type, string key)
        {
            return new ActionVariable()
            {
                Key = key,
                Type = type,
                DefaultValue = "",
                Desc = ""
            };
        }
        public static ExpressionInputParam CreateExpressionVar(VarType varType, string key, string defaultValue = "")
        {
            return new ExpressionInputParam()
            {
                VarType = varType,
                Key = key,
                Description = "",
                SampleValue = defaultValue
            };
        }
        public static VarType ObjectToVarType(object obj)
        {
            var type = obj?.GetType();
            if (type == null)
            {
                return VarType.Any;
            }
            // Checked before the map, so any sequence of strings, such as string[], counts as a
            // list; a plain string is not an IEnumerable<string> and goes on to the map.
            if (obj is IEnumerable<string>)
            {
                return VarType.List;
            }
            if (_varTypes.ContainsKey(type))
            {
                return _varTypes[type];
            }
            else
            {
                // For example, int[] or decimal ends here as Unknown, while long maps to Int.
                return VarType.Unknown;
            }
        }

        public static bool IsVaildVarKey(string key)
        {
            try
            {
                // A key is accepted when "int key" evaluates; a key such as "a b" makes Execute
                // throw, which returns false.
                EvalManager.DefaultContext.Execute($"int {key}");
                return true;
            }
            catch
            {
                return false;
            }
        }
        public static void CopyVars(List<ActionVariable> vars)
        {
            var dto = StepDtoTemplate.TryJsonToObject<ActionStepsDto>();
            dto.Variables = vars;
            // Keys a and b give the note "$${a}{b}".
            dto.Steps[0].InputParams["note"].Value = $"$${string.Join("", vars.Select(x => $"{{{x.Key}}}"))}";
            var json = dto.ToJson(indented: false, camel: false);
            var data = new DataObject();
            // The same keys also go on as plain text, one "{key}" per line, so pasting outside the
            // host yields "{a}\r\n{b}".
            data.SetText(string.Join("\r\n", vars.Select(x => $"{{{x.Key}}}")));
            data.SetData(QuickerFormats.QuickerActionSteps, json);
            // WPF clipboard calls need an STA thread, so this must run on one.
            Clipboard.SetDataObject(data);
        }

    }
}
