using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Asimov.Protection
{
    /// <summary>
    /// Recovers secrets protected by DPAPI.
    /// </summary>
    public static class ProtectionUtil
    {
        /// <summary>
        /// Unprotects the Base64 text of a secret protected for the current user.
        /// </summary>
        /// <param name="protectedText">Base64 text of the protected bytes</param>
        /// <returns>The secret as a read-only <see cref="SecureString"/></returns>
        public static SecureString Unprotect(string protectedText)
        {
            byte[] secretBytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser);
            var secret = new SecureString();
            foreach (char c in Encoding.UTF8.GetString(secretBytes))
            {
                secret.AppendChar(c);
            }

            Array.Clear(secretBytes, 0, secretBytes.Length);
            secret.MakeReadOnly();
            return secret;
        }
    }
}
