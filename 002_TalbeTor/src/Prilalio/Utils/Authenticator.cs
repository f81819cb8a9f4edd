using OtpNet;

namespace Prilalio.Utils
{
    public static class Authenticator
    {
        /// <summary>
        /// The current time-based one-time password for a Base32 secret.
        /// </summary>
        public static string TOtp(string key)
        {
            return new Totp(Base32Encoding.ToBytes(key)).ComputeTotp();
        }
    }
}
