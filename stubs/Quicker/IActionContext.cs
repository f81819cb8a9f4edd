// Stand-in for the automation host Quicker (a whole host program, not rebuilt): the action
// context interface that the host hands to a plug-in's action.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Quicker.Public.Interfaces
{
    public interface IActionContext
    {
        int Id { get; }

        string ActionId { get; }

        string ActionTitle { get; }

        bool IsRootContext { get; }

        IActionContext GetRootContext();

        object GetVarValue(string name);

        void SetVarValue(string name, object value);

        IDictionary<string, object> GetVariables();

        object TryGetValue(string name, object defaultValue);

        Task<IDictionary<string, object>> RunSpAsync(string spNameOrId, object input);

        IDictionary<string, object> RunSp(string spNameOrId, IDictionary<string, object> input);
    }
}

namespace Quicker.Public.Actions
{
    public enum VarType { String, Int, Number, Boolean, List, Dictionary, DateTime, Image, DataTable, Any, Unknown }
}

namespace Quicker.Domain.Actions.X.Storage
{
    public class ActionVariable
    {
        public string Key { get; set; }

        public Quicker.Public.Actions.VarType Type { get; set; }

        public string DefaultValue { get; set; }

        public string Desc { get; set; }

        public bool IsOutput { get; set; }

        public bool IsInput { get; set; }

        public bool SaveState { get; set; }
    }
}
