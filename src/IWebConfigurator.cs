/*
 * Contract for converting stored credentials, reversibly encrypting text, splitting text into
 * fixed-width rows and flattening a data source into one string.
 */
using System.Collections.Specialized;

namespace Galromex.Integration.Renrorix
{
    public interface IWebConfigurator
    {
        string UserNameConverted { get; }
        string PasswordConverted { get; }
        string Encrypted(string text);
        string Decrypted(string text);
        StringCollection ParameterSplitter(string fulltext, int rowwidth);
        string Concatenate(object datasource);
    }
}
