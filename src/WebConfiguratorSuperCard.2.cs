using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Data;
using System.Text;

namespace Galromex.Integration.Renrorix
{
	public class WebConfiguratorSuperCard : IWebConfigurator
	{
		private string hKey;
		byte[] getKey;
		private string salt;
		private string userName;
		private string password;
		private bool isEncrypted;
		 

		public WebConfiguratorSuperCard()
		{
			this.hKey = "KEY_PLACEHOLDER";
			this.salt = "SALT_PLACEHOLDER";
			this.getKey = GetHashKey(this.hKey);
		}

		public WebConfiguratorSuperCard(string username, string password)
			: this()
		{
			this.userName = username;
			this.password = password;
		}

		public WebConfiguratorSuperCard(string userName, string password, bool isEncrypted)
			: this(userName, password)
		{
			this.isEncrypted = isEncrypted;
		}
		 

		#region IWebConfigurator Members

		public string Encrypted(string text)
		{
			return Encrypt(this.getKey, text);
		}

		public string Decrypted(string text)
		{
			return Decrypt(this.getKey, text);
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
			StringBuilder returnValue = new StringBuilder();

			try
			{
				int procitano = 0;
				if (fulltext.Length > 0)
				{
					while (procitano < fulltext.Length)
					{
						procitano++;

						returnValue.Append(fulltext.Substring((procitano - 1), 1));
						if ((procitano > 0) && (procitano % rowwidth == 0))
						{
							sc.Add(returnValue.ToString());
							returnValue = new StringBuilder();
						}
					}
				}
				if (returnValue.Length > 0)
				{
					sc.Add(returnValue.ToString());
				}
			}
			catch (Exception)
			{
				sc = new StringCollection();
			}

			return sc;
		}

		public string Concatenate(object datasouce)
		{
			string retValue = string.Empty;

			if (datasouce is DataTable)
			{
				foreach (DataRow row in ((DataTable)datasouce).Rows)
				{
					retValue += string.Join("", row.ItemArray.Select<object, string>(p=>p.ToString()).ToArray());
				}
			}
			else if (datasouce is IEnumerable)
			{
				foreach (object item in (IEnumerable)datasouce)
				{
					retValue += item.ToString();
				}
			}
			return retValue;
		}

		#endregion

		private string GetUserName()
		{
			string returnString = string.Empty; 
			if (!this.isEncrypted)
			{
				returnString = Encrypt(this.getKey, this.userName);
			}
			else
			{
				returnString = Decrypt(this.getKey, this.userName);
			}
			return returnString;
		}

		private string GetPassword()
		{
			string returnString = string.Empty; 
			if (!this.isEncrypted)
				returnString = Encrypt(this.getKey, this.password);
			else
				returnString = Decrypt(this.getKey, this.password);

			return returnString;
		}

		private byte[] GetHashKey(string hashKey)
		{
			System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding(); 
			
			byte[] sk = encoder.GetBytes(this.salt);

			Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(hashKey, sk);

			return key.GetBytes(16);
		}

		private string Encrypt(byte[] key, string dataToEncrypt)
		{
			try
			{
				AesManaged tdes = new AesManaged();
				tdes.Key = key;
				tdes.IV = key;

				using (MemoryStream memStream = new MemoryStream())
				{
					using (CryptoStream csEncrypt = new CryptoStream(memStream, tdes.CreateEncryptor(), CryptoStreamMode.Write))
					{
						// Convert the incoming string to a byte array
						byte[] bytStr = System.Text.Encoding.UTF8.GetBytes(dataToEncrypt);
						// Write out the byte array
						csEncrypt.Write(bytStr, 0, bytStr.Length);
						csEncrypt.FlushFinalBlock();
						csEncrypt.Close();
						return Convert.ToBase64String(memStream.ToArray());
					}
				}
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		private string Decrypt(byte[] key, string encryptedString)
		{
			try
			{
				AesManaged tdes = new AesManaged();
				byte[] stringBytesEncrypted = Convert.FromBase64String(encryptedString);
				tdes.Key = key;
				tdes.IV = key;

				using (MemoryStream memStream = new MemoryStream())
				{
					using (CryptoStream csDecrypt = new CryptoStream(memStream, tdes.CreateDecryptor(), CryptoStreamMode.Write))
					{
						csDecrypt.Write(stringBytesEncrypted, 0, stringBytesEncrypted.Length);
						csDecrypt.Flush();
						csDecrypt.Close();
						byte[] decryptedBlock = memStream.ToArray();
						return System.Text.Encoding.UTF8.GetString(decryptedBlock, 0, decryptedBlock.Length);
					}
				}
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}
	}
}
