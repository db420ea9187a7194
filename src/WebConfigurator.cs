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
        public static string Concatenate(object datasouce)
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
    }
}
