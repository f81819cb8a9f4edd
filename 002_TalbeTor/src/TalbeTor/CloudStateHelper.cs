using Prilalio.Utils.Extension;
using Prilalio.Utils.Reflections;
using Quicker;
using Quicker.Public;
using System;
using System.Threading.Tasks;
using Prilalio.Utils.Exceptions;
using Prilalio.Utils;
using Prilalio.Utils.Window;
using PrilalioWin32;
using Quicker.Domain;
using Quicker.Domain.AppConfig.Storage;
using Quicker.Domain.Core.AppConfigSaving;
using Quicker.Utilities;
using static PrilalioWin32.NativeMethods;

namespace TalbeTor
{
    #region helper

    /// <summary>
    /// Each call checks that it runs inside the host and that the network is up before it builds a
    /// fresh wrapper, so a failed check throws before any request is made.
    /// </summary>
    public static class CloudStateHelper
    {
        public static async Task<string> ReadTextAsync(string key, double timeout = 2.5)
        {
            // Checked first, because the wrapper's type can only be resolved inside the host.
            QuickerUtil.EnsureIsInQuicker();
            NetWorkUtils.EnsureIsNetWorkConnect();
            return await new CloudStateWrapper().ReadTextAsync(key, timeout);
        }
        public static async Task SaveTextAsync(string key, string data, double timeout = 2.5)
        {
            QuickerUtil.EnsureIsInQuicker();
            NetWorkUtils.EnsureIsNetWorkConnect();
            await new CloudStateWrapper().SaveTextAsync(key, data, timeout);
        }
    }

    #endregion
}
