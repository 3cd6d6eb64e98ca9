/*
 * Maps each named item of a schema to an interface or a class with the same name, records the
 * pairing in both directions, and registers it in the module's type table.
 */
using Melvedex.Express.express.model;
using Melvedex.Express.oo.model;

namespace Melvedex.Express.oo.ifacebased{
	public class Generator:AbstractGenerator{
		public Generator(Schema schema):base(schema){
		}
		
		protected internal override void  TranslateNames(){
			// In this mapping entities and selects become interfaces, while defined types
			// become classes.
			foreach(string name in schema.namedItems.Keys){
				NamedItem ni=schema.namedItems[name];
				NamedType nt=null;
				switch(ni.GetNIType()){
					case NIType.DefTypePrimitive:
					case NIType.DefTypeEnum:
						AddNt2ni(nt=new IfaceOrCls(name,IfaceOrCls.CLASS),ni);
						break;
					case NIType.DefTypeAggr:
					case NIType.DefTypeEntity:
						AddNt2ni(nt=new IfaceOrCls(name,IfaceOrCls.CLASS),ni);
						break;
					case NIType.DefTypeSelect:
						AddNt2ni(nt=new IfaceOrCls(name,IfaceOrCls.IFACE),ni);
						break;
					case NIType.Entity:
						AddNt2ni(nt=new IfaceOrCls(name,IfaceOrCls.IFACE),ni);
						break;
					
				}
				// An item whose kind matches no case leaves nt null, and that null is still stored
				// under its name.
				module.typesByName[name]=nt;
				AddNi2nt(ni,nt);
			}
		}
	}
}
