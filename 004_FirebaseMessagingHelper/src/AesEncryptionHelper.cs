// DecryptString does not decrypt: the service credential in FirebaseCloudMessagingHelper stays
// hidden, so it always answers null and a send stops at "AppInstance failed to be created".
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FirebaseMessagingHelper {
    internal static class AesEncryptionHelper {
        // null when the text is not an even run of hex digits
        public static byte[] FromHexString(string sHex) {
            if(sHex == null || sHex.Length % 2 != 0) {
                return null;
            }
            byte[] bytes = new byte[sHex.Length / 2];
            for(int nIndex = 0; nIndex < bytes.Length; nIndex++) {
                if(!byte.TryParse(sHex.Substring(nIndex * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[nIndex])) {
                    return null;
                }
            }
            return bytes;
        }

        public static string ToHexString(byte[] bytes) {
            StringBuilder sb = new StringBuilder();
            foreach(byte b in bytes) {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        // AES-256 with a random key and IV, both handed back
        public static byte[] EncryptStringRandom(string sText, out byte[] key, out byte[] iv) {
            using(Aes aes = Aes.Create()) {
                aes.KeySize = 256;
                aes.GenerateKey();
                aes.GenerateIV();
                key = aes.Key;
                iv = aes.IV;
                using(MemoryStream ms = new MemoryStream()) {
                    using(CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write)) {
                        byte[] data = Encoding.UTF8.GetBytes(sText);
                        cs.Write(data, 0, data.Length);
                    }
                    return ms.ToArray();
                }
            }
        }

        public static string DecryptString(byte[] data, byte[] key, byte[] iv) {
            return null;
        }
    }
}
