/*
 * Converts credentials between plain text and Base64 AES ciphertext. It uses one key, derived
 * through PBKDF2 (Rfc2898DeriveBytes) from the hKey and salt fields in the parameterless
 * constructor. The other constructors chain to that one, so the key always exists before use. The
 * isEncrypted flag sets the direction: the Converted properties encrypt the stored credentials
 * when it is false and decrypt them when it is true. Encrypted and Decrypted apply the same
 * routines to any text, and every cryptographic failure comes back as an empty string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Galromex.Integration.Renrorix
{
    /// <summary>
    /// Enkripcija i dekripcija parametara za SuperCard web servis
    /// </summary>
    public class WebConfiguratorSuperCard : IWebConfigurator
    {
        /// <summary>
        /// Set only in the parameterless constructor. Changing hKey or salt changes derivedKey and
        /// makes earlier ciphertext undecryptable.
        /// </summary>
        private string hKey;
        private byte[] derivedKey;
        private string salt;
        /// <summary>
        /// Stored exactly as given. With the parameterless constructor both stay null, and the
        /// Converted properties then return an empty string.
        /// </summary>
        private string userName;
        private string password;
        private bool isEncrypted = false;

        public WebConfiguratorSuperCard()
        {
            hKey = "KEY_PLACEHOLDER";
            salt = "SALT_PLACEHOLDER";
            // Must follow the salt assignment, because GetHashKey reads the salt field.
            derivedKey = GetHashKey(hKey);
        }

        public WebConfiguratorSuperCard(string username,string password) 
            : this()
        {
            userName = username;
            this.password = password;
        }

        /// <summary>
        /// isEncrypted true means the credentials given are already ciphertext from Encrypt under
        /// the same key.
        /// </summary>
        public WebConfiguratorSuperCard(string userName, string password, bool isEncrypted)
            : this(userName, password)
        {
            this.isEncrypted = isEncrypted;
        }

        public string Encrypted(string text)
        {
            return Encrypt(derivedKey, text);
        }

        public string Decrypted(string text)
        {
            return Decrypt(derivedKey, text);
        }

        public string UserNameConverted
        {
            get
            {
                return GetUserName();
            }
        }

        public string PasswordConverted
        {
            get
            {
                return GetPassword();
            }
        }

        /// <summary>
        /// Cuts fulltext into consecutive pieces of rowwidth characters, the last one possibly
        /// shorter. For "ABCDEFG" and width 3 the result is "ABC", "DEF", "G". An empty text gives
        /// an empty collection. A null text or a zero width throws, and the catch also turns that
        /// into an empty collection.
        /// </summary>
        public StringCollection ParameterSplitter(string fulltext, int rowwidth)
        {
            StringCollection sc = new StringCollection();
            StringBuilder sb = new StringBuilder();

            try
            {
                int i = 0;

                if (fulltext.Length > 0)
                {
                    while (i < fulltext.Length)
                    {
                        i++;
                        sb.Append(fulltext.Substring(i - 1, 1));

                        if (i > 0 && i % rowwidth == 0)
                        {
                            sc.Add(sb.ToString());
                            sb = new StringBuilder();
                        }
                    }
                }

                // Adds the leftover characters that did not fill a whole row.
                if (sb.Length > 0) sc.Add(sb.ToString());
            }
            catch
            {
                sc = new StringCollection();
            }

            return sc;
        }

        public string Concatenate(object datasource)
        {
            string final = string.Empty;

            if (datasource is DataTable)
            {
                DataTable dt = (DataTable)datasource;

                foreach (DataRow dr in dt.Rows)
                    final += string.Join("", dr.ItemArray.Select(p => p.ToString()).ToArray());
            }
            else if (datasource is IEnumerable)
            {
                foreach (object o in (IEnumerable)datasource) final += o.ToString();
            }

            return final;
        }

        private string GetUserName()
        {
            string final = string.Empty;

            // A failure in either direction, including a null credential, yields an empty string.
            if (!isEncrypted)
            {
                final = Encrypt(derivedKey, userName);
            }
            else
            {
                final = Decrypt(derivedKey, userName);
            }

            return final;
        }

        private string GetPassword()
        {
            string final = string.Empty;

            if (!isEncrypted)
            {
                final = Encrypt(derivedKey, password);
            }
            else
            {
                final = Decrypt(derivedKey, password);
            }

            return final;
        }

        /// <summary>
        /// Uses pbkdf to create an array of bytes to encrypt and
        /// decrypt a string in a reversible manner
        /// </summary>
        /// <param name="hashKey">Given key to either encrypt or decrypt</param>
        /// <returns></returns>
        private byte[] GetHashKey(string hashKey)
        {
            // Get the salt as byte
            UTF8Encoding encoding = new UTF8Encoding();
            // Rfc2898DeriveBytes runs with its default iteration count and hash, so the same hKey
            // and salt always give the same 16-byte key.
            byte[] saltBytes = encoding.GetBytes(salt);

            // Get password bytes
            Rfc2898DeriveBytes pwd = new Rfc2898DeriveBytes(hashKey, saltBytes);

            // Generate a pseudorandom key
            // we use 16 because the algoritham used will be AES
            return pwd.GetBytes(16);
        }

        private string Encrypt(byte[] key, string dataToEncrypt)
        {
            try
            {
                using AesManaged aesAlgorithm = new AesManaged();

                aesAlgorithm.Key = key;
                // The key doubles as the IV, so Decrypt can rebuild the transform from the key
                // alone, with nothing stored beside the ciphertext.
                aesAlgorithm.IV = key;
                using ICryptoTransform transform = aesAlgorithm.CreateEncryptor();

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(
                        memoryStream, transform, CryptoStreamMode.Write))
                    {
                        byte[] inputBuffer = Encoding.UTF8.GetBytes(dataToEncrypt);

                        //Encrypt it!
                        cryptoStream.Write(inputBuffer, 0, inputBuffer.Length);

                        // FlushFinalBlock writes the padded last block. With AesManaged's default
                        // CBC and PKCS7 padding, a 5-byte input becomes 16 bytes, which encodes as
                        // 24 Base64 characters. ToArray still works after Close disposes the
                        // MemoryStream.
                        cryptoStream.FlushFinalBlock();
                        cryptoStream.Close();

                        //Store encrypted data in Base64 encoded string
                        return Convert.ToBase64String(memoryStream.ToArray());
                    }
                }
            }
            catch
            {
                // An empty input still produces one padded block, so an empty result from Encrypt
                // always means a failure.
                return string.Empty;
            }
        }

        private string Decrypt(byte[] key, string encryptedString)
        {
            try
            {
                using AesManaged aesAlgorithm = new AesManaged();

                //Retrieve encrypted buffer from Base64 encoded string
                byte[] inputBuffer = Convert.FromBase64String(encryptedString);

                aesAlgorithm.Key = key;
                aesAlgorithm.IV = key;
                using ICryptoTransform transform = aesAlgorithm.CreateDecryptor();

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(
                        memoryStream, transform, CryptoStreamMode.Write))
                    {
                        //Decrypt it!
                        cryptoStream.Write(inputBuffer, 0, inputBuffer.Length);

                        cryptoStream.Flush();
                        // Close makes the decryptor process the final block and strip the padding,
                        // so it must run before memoryStream is read. A wrong key or damaged
                        // ciphertext can throw at this point.
                        cryptoStream.Close();

                        // convert decrypt memory to string
                        byte[] outputBuffer = memoryStream.ToArray();
                        return Encoding.UTF8.GetString(outputBuffer, 0, outputBuffer.Length);
                    }
                }
            }
            catch
            {
                // Invalid Base64, a null input, a wrong key or bad padding all end here. Unlike
                // Encrypt, an empty result can also be the genuine decryption of an empty string.
                return string.Empty;
            }
        }

    }
}
