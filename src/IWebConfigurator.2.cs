using System.Collections.Specialized;

namespace Galromex.Integration.Renrorix
{
	public interface IWebConfigurator
	{ 
		/// <summary>
		/// Encrypt
		/// </summary>
		string Encrypted(string text);

		/// <summary>
		/// Decrypt
		/// </summary>
		string Decrypted(string text);

		/// <summary>
		/// UserNameConverted
		/// </summary>
		string UserNameConverted { get; }

		/// <summary>
		/// PasswordConverted
		/// </summary>
		string PasswordConverted { get; }

		/// <summary>
		/// ParameterSplitter
		/// </summary>
		StringCollection ParameterSplitter(string fulltext, int rowwidth);

		/// <summary>
		/// Concatenate
		/// </summary>
		string Concatenate(object datasource);
	}
}
