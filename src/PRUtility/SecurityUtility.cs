/*
 * Wraps a file's bytes with Windows DPAPI (ProtectedData) and marks the result with a header. The
 * header is four magic bytes, then a scope byte, then the protected blob. EncryptAshEMVFile
 * rewrites the file in place. DecryptBytes reverses this and returns unmarked data unchanged, so a
 * reader can pass either form through it. IsEncrypted looks only at the header bytes and does not
 * verify the blob.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PRUtility
{
    /// <summary>
    /// Encrypted file format: "AEMV" + 1 byte scope (1 CurrentUser, 2 LocalMachine) + DPAPI data.
    /// </summary>
    public static class SecurityUtility
    {
        /// <summary>
        /// Four ASCII bytes, so the scope byte is at index 4 and the blob starts at index 5.
        /// </summary>
        private static readonly byte[] MAGIC = Encoding.ASCII.GetBytes("AEMV");

        /// <summary>
        /// Encrypts the file in place (scope 2: LocalMachine, else CurrentUser). An encrypted file is left as is.
        /// </summary>
        public static bool EncryptAshEMVFile(string file, ref string err, int scope)
        {
            try
            {
                if (!File.Exists(file))
                {
                    err = "File not found: " + file;
                    return false;
                }
                byte[] data = File.ReadAllBytes(file);
                // A plain file that happens to begin with these four bytes is also taken as
                // encrypted and left unchanged.
                if (IsEncrypted(data))
                    return true;
                // Any scope other than 2 is stored as 1, so the scope byte is always 1 or 2.
                byte scopeByte = (byte)(scope == 2 ? 2 : 1);
                // CurrentUser data can be unprotected only by the same Windows user. LocalMachine
                // data can be unprotected by any user on the same machine.
                byte[] enc = ProtectedData.Protect(data, null, GetScope(scopeByte));
                // A 200-byte blob gives a 205-byte file: magic at 0–3, scope at 4 and the blob at
                // 5–204.
                byte[] outData = new byte[MAGIC.Length + 1 + enc.Length];
                Buffer.BlockCopy(MAGIC, 0, outData, 0, MAGIC.Length);
                outData[MAGIC.Length] = scopeByte;
                Buffer.BlockCopy(enc, 0, outData, MAGIC.Length + 1, enc.Length);
                File.WriteAllBytes(file, outData);
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
        }

        public static bool IsEncrypted(byte[] data)
        {
            if (data == null || data.Length < MAGIC.Length + 1)
                return false;
            for (int i = 0; i < MAGIC.Length; i++)
            {
                if (data[i] != MAGIC[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The plain data: data itself when not encrypted. Throws when the data cannot be decrypted.
        /// </summary>
        public static byte[] DecryptBytes(byte[] data)
        {
            if (!IsEncrypted(data))
                return data;
            byte[] enc = new byte[data.Length - MAGIC.Length - 1];
            Buffer.BlockCopy(data, MAGIC.Length + 1, enc, 0, enc.Length);
            // The scope comes from the stored byte, and any value but 2 means CurrentUser.
            return ProtectedData.Unprotect(enc, null, GetScope(data[MAGIC.Length]));
        }

        private static DataProtectionScope GetScope(byte scope)
        {
            return scope == 2 ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        }
    }
}
