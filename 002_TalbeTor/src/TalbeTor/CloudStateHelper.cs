/*
 * Static entry points for keyed cloud text. Each method first calls QuickerUtil.EnsureIsInQuicker
 * and NetWorkUtils.EnsureIsNetWorkConnect, then creates a fresh CloudStateWrapper and awaits its
 * matching method with the same key and timeout seconds.
 */
using System;
using System.Threading.Tasks;
using Prilalio.Utils;

namespace TalbeTor
{
    #region helper

    public static class CloudStateHelper
    {
        public static async Task<string> ReadTextAsync(string key, double timeout = 2.5)
        {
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
