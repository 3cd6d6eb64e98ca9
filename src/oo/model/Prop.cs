/*
 * Property of a generated type: name, annotation, type, aggrs strings, access and nullability.
 */
namespace Melvedex.Express.oo.model
{
    public class Prop{
		public string name;
		public Annot annot;
		
		public NamedType ptype;

		public string[] aggrs;
		public PropAccessEnum access;
		public bool nullable;

	    public Prop(string name)
		{
			this.name=name;
		}
	}
}
