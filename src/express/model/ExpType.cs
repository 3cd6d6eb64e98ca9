namespace Melvedex.Express.express.model
{
	/// <summary>
	/// Exactly one of simple, aggr or named is set by each constructor; a default instance has
	/// none.
	/// </summary>
	public class ExpType
	{
		/*
		Built-in type name, such as "REAL" or "STRING".
		*/
		public string simple;

		public Aggr aggr;

		public NamedItem named;

		public ExpType()
		{
		}

		public ExpType(string simple)
		{
			this.simple = simple;
		}

		public ExpType(Aggr aggr)
		{
			this.aggr = aggr;
		}

		public ExpType(NamedItem named)
		{
			this.named = named;
		}
	}
}
