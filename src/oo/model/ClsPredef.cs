/*
 * Predefined class type, created with kind CLASS, optionally carrying a jagged array of
 * constructor type lists.
 */
namespace Melvedex.Express.oo.model{
	
	public class ClsPredef:IfaceOrCls{
		
		public ClsPredef(string name):base(name){
			kind=CLASS;
		}
		
		public ClsPredef(string name,IfaceOrCls[][] constructors):base(name){
			kind=CLASS;
			this.constructors=constructors;
		}
	}
}
