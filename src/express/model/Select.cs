namespace Melvedex.Express.express.model
{
	using global::Sharpen;

	public class Select
	{
		internal Schema schema;

		/// <summary>List of named types or entities which extends the selects upper class.</summary>
		/// <remarks>
		/// List of named types or entities which extends the selects upper class.
		/// List cannot be empty.
		/// </remarks>
		public NamedItem[] items;

		/// <summary>
		/// Resolves member names against namedItems at construction, so all names must be
		/// registered first; unknown names become null entries.
		/// </summary>
		public Select(Schema schema, string list)
		{
			this.schema = schema;
			string[] names = string.Empty.Equals(list) ? new string[] {  } :
				 list.Split(" ");
			items = new NamedItem[names.Length];
			for (int i = 0; i < names.Length; i++)
			{
				items[i] = schema.namedItems.Get(names[i]);
			}
		}
	}
}
