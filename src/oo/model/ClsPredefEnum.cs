/*
 * Predefined enumeration class type, created with kind CLASS, holding its item strings.
 */
namespace Melvedex.Express.oo.model{
	
	public class ClsPredefEnum:IfaceOrCls{
		public string[] items;
		
		public ClsPredefEnum(string name,string[] items):base(name){
			kind=CLASS;
			this.items=items;
		}
	}
}
