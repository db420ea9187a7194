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
        private string hKey;
        private byte[] getKey;
        private string salt;
        private string userName;
        private string password;
        private bool isEncrypted = false;

        public WebConfiguratorSuperCard()
        {
            hKey = "KEY_PLACEHOLDER";
            salt = "SALT_PLACEHOLDER";
            getKey = GetHashKey(hKey);
        }

        public WebConfiguratorSuperCard(string username,string password) 
            : this()
        {
            userName = username;
            this.password = password;
        }

        public WebConfiguratorSuperCard(string userName, string password, bool isEncrypted)
            : this(userName, password)
        {
            this.isEncrypted = isEncrypted;
        }

        public string Encrypted(string text)
        {
            return Encrypt(getKey, text);
        }

        public string Decrypted(string text)
        {
            return Decrypt(getKey, text);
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

                if (sb.Length > 0) sc.Add(sb.ToString());
            }
            catch
            {
                sc = new StringCollection();
            }

            return sc;
        }

        public string Concatenate(object datasouce)
        {
            string final = string.Empty;

            if (datasouce is DataTable)
            {
                DataTable dt = (DataTable)datasouce;

                foreach (DataRow dr in dt.Rows)
                    final += string.Join("", dr.ItemArray.Select(p => p.ToString()).ToArray());
            }
            else if (datasouce is IEnumerable)
            {
                foreach (object o in (IEnumerable)datasouce) final += o.ToString();
            }

            return final;
        }

        private string GetUserName()
        {
            string final = string.Empty;

            if (!isEncrypted)
            {
                final = Encrypt(getKey, userName);
            }
            else
            {
                final = Decrypt(getKey, userName);
            }

            return final;
        }

        private string GetPassword()
        {
            string final = string.Empty;

            if (!isEncrypted)
            {
                final = Encrypt(getKey, password);
            }
            else
            {
                final = Decrypt(getKey, password);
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
                aesAlgorithm.IV = key;
                using ICryptoTransform transform = aesAlgorithm.CreateEncryptor();

                using (MemoryStream memoyStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(
                        memoyStream, transform, CryptoStreamMode.Write))
                    {
                        byte[] inputBuffer = Encoding.UTF8.GetBytes(dataToEncrypt);

                        //Encrypt it!
                        cryptoStream.Write(inputBuffer, 0, inputBuffer.Length);

                        cryptoStream.FlushFinalBlock();
                        cryptoStream.Close();

                        //Store encrypted data in Base64 encoded string
                        return Convert.ToBase64String(memoyStream.ToArray());
                    }
                }
            }
            catch
            {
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

                using (MemoryStream memoyStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(
                        memoyStream, transform, CryptoStreamMode.Write))
                    {
                        //Decrypt it!
                        cryptoStream.Write(inputBuffer, 0, inputBuffer.Length);

                        cryptoStream.Flush();
                        cryptoStream.Close();

                        // convert decrypt memory to string
                        byte[] outputBuffer = memoyStream.ToArray();
                        return Encoding.UTF8.GetString(outputBuffer, 0, outputBuffer.Length);
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

    }
}
