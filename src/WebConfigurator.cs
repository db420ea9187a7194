/*
 * Flattens a DataTable or any other enumerable into one string with no separators. For example,
 * rows (1,"a") and (2,"b") give "1a2b".
 */
using System.Collections;
using System.Data;
using System.Linq;
using System.Security.Cryptography;

namespace Galromex.Integration.Renrorix
{
    /// <summary>
    /// Enkripcija i dekripcija parametara za SuperCard web servis
    /// </summary>
    public class WebConfigurator
    {
        public static string Concatenate(object datasource)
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
                // A string argument is enumerable, so it comes back unchanged, and a null element
                // throws. Anything not enumerable, including null, returns an empty string.
                foreach (object o in (IEnumerable)datasource) final += o.ToString();
            }

            return final;
        }
    }
}
