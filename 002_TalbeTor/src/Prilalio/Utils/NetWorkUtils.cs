/*
 * Throws NetworkInformationException when Windows reports no usable network connection, so callers
 * can check before network work.
 */
using System.Net.NetworkInformation;

namespace Prilalio.Utils
{
    public static class NetWorkUtils
    {
        public static void EnsureIsNetWorkConnect()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                throw new NetworkInformationException();
            }
        }
    }
}
