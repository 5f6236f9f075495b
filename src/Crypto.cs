/*
 * Encrypts a string in one static call: derives a key, streams the UTF-8 bytes through a CBC
 * Rijndael encryptor into memory, and Base64-encodes the result.
 */
namespace Manage.SQL.Login.Accounts
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public class Crypto
    {
        /// <summary>
        /// Encrypts plainText with Rijndael in CBC mode, under a key of keySize bits derived from
        /// passPhrase and saltValue, and returns it in Base64.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
        {
            // keySize is in bits, so a keySize of 256 asks for 32 derived bytes.
            byte[] keyBytes = new PasswordDeriveBytes(passPhrase, Encoding.ASCII.GetBytes(saltValue), hashAlgorithm, passwordIterations).GetBytes(keySize / 8);
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The ASCII bytes of initVector must match the 128-bit default block size, so 16
                // characters.
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, symmetricKey.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(initVector)), CryptoStreamMode.Write))
                {
                    byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                }
                // The buffer is read only after the CryptoStream is disposed, which writes the
                // final padded block.
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }
    }
}
