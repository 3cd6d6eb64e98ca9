/*
 * Named type whose kind marks it as interface, class or abstract, carrying its annotation,
 * extended and implemented types, properties and constructor type lists.
 */
namespace Melvedex.Express.oo.model{
	
	public class IfaceOrCls:NamedType{
		public const int IFACE=0;
		public const int CLASS=1;
        public const int ABSTRACT = 3;

		public int kind;
		public Annot annot;
		
		public IfaceOrCls[] extend;
		public IfaceOrCls[] impl;
		
		public Prop[] props;
		
		public IfaceOrCls[][] constructors;
		
		/// <summary>
		/// kind keeps its default of 0 here, which equals IFACE.
		/// </summary>
		public IfaceOrCls(string name):base(name){
		}
		
		public IfaceOrCls(string name,int kind):base(name){
			this.kind=kind;
		}
	}
}
