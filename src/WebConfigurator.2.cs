using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Data;

namespace Galromex.Integration.Renrorix
{
	public class WebConfigurator
	{

		public static string Concatenate(object datasouce)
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
	}
}
