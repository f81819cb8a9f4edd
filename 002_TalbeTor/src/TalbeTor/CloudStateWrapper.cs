/*
 * Reaches the Quicker.Public.CloudState type by reflection. The static field resolves the type by
 * its assembly-qualified name and the constructor calls Construct. Each method passes its
 * arguments, in the target signature's order, to CallMethod under its own name and casts the
 * result to a Task.
 */
using System;
using System.Threading.Tasks;

namespace TalbeTor
{
    #region wrapper

    public class CloudStateWrapper : RefelectionSimpleObjectWrapper
    {
        protected override Type GetObjectType() => Type_CloudState;
        public CloudStateWrapper() => Construct();
        public readonly static Type Type_CloudState = Type.GetType("Quicker.Public.CloudState, Quicker");

        public Task<string> ReadTextAsync(string key, double timeoutSeconds = 2.5) => (Task<string>)CallMethod(new object[] { key, timeoutSeconds }, nameof(ReadTextAsync));
        public Task SaveTextAsync(string key, string value, double timeoutSeconds = 2.5) => (Task)CallMethod(new object[] { key, value, timeoutSeconds }, nameof(SaveTextAsync));

    }

    #endregion
}
