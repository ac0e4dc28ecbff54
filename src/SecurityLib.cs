using System;
using System.Security.Cryptography;
using System.Text;

namespace IxmeZo.Mseries.Security
{
    public static class SecurityLib
    {
        public static class Crypto
        {
            /// <summary>
            /// Decrypts a stored credential: base64 of data protected by DPAPI for the local machine.
            /// </summary>
            public static string DecryptData(string data)
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(data), null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
