namespace Melvedex.Express.express.model
{
	/// <summary>
	/// A named attribute of an entity; at most one of the redeclaration, derived or inverse fields
	/// is set by the reader.
	/// </summary>
	public class Attr
	{
		public string name;

		public ExpType type;

		public bool isOptional;

		/*
		For redeclared attributes: name of the entity of the redeclared attr
		null for other
		*/
		public string isRedeclarationOf;

		/*
		For derived: expression
		null for other
		*/
		public string isDerivedBy;

		/*
		For inverse: "ENTITY.attribute"
		null for other
		*/
		public string isInverseFor;

		public bool isSingleInverse;

		public Attr(string name, ExpType type)
		{
			this.name = name;
			this.type = type;
		}
	}
}
