/*
 * Named container that maps type names to named types; Postprocess is an empty overridable hook.
 */
using System.Collections.Generic;
namespace Melvedex.Express.oo.model
{
	public class Module{
		
		public string name;
		public Dictionary<string, NamedType> typesByName = new Dictionary<string, NamedType>();

	    public Module(string name)
	    {
	        this.name = name;
	    }

	    public virtual void Postprocess(){

	        }

	}
}
