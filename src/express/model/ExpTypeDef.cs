/*
 * Adds enumeration and select forms to ExpType; each constructor fills exactly one of the five
 * slots.
 */
namespace Melvedex.Express.express.model
{
	public class ExpTypeDef : ExpType
	{
		public Enu enu;

		public Select sel;

		public ExpTypeDef(string simple)
			: base(simple)
		{
		}

		public ExpTypeDef(Aggr aggr)
			: base(aggr)
		{
		}

		public ExpTypeDef(NamedItem named)
			: base(named)
		{
		}

		public ExpTypeDef(Enu enu)
		{
			this.enu = enu;
		}

		public ExpTypeDef(Select sel)
		{
			this.sel = sel;
		}
	}
}
