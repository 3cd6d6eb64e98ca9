namespace Melvedex.Express.express.model
{
	/*-
	* Kind is SET, LIST, BAG, ARRAY
	* Low and high is bounded by parenthesis or empty
	*/
	public class Aggr
	{
		public string kind;

		public string low;

		public string high;

		public bool optional;

		public bool unique;

		public ExpType type;

		public Aggr(string kind, ExpType type, string low, string high, bool optional, bool
			 unique)
		{
			//SET/LIST/BAG/ARRAY
			//optional only inside array
			// true only in sets (sets)
			//*, parenthesis or empty
			// * or parenthesis or empty
			this.kind = kind;
			this.type = type;
			this.low = low;
			this.high = high;
			this.optional = optional;
			this.unique = unique;
		}
	}
}
