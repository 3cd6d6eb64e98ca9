/*
 * Base for named output types, holding a name and a module reference.
 */
namespace Melvedex.Express.oo.model{
	public class NamedType{
		public string name;

        internal Module module;

        public NamedType(string name){
			this.name=name;
		}
	}
}
