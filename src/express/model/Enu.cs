/*
 * Splits space-separated enumeration items; an empty list yields none.
 */
namespace Melvedex.Express.express.model
{
	using global::Sharpen;

	public class Enu
	{
		public string[] items;

		public Enu(string list)
		{
			items = string.Empty.Equals(list) ? new string[] {  } : list.Split(" ");
		}
	}
}
