namespace Melvedex.Express.express.model
{
	using System.Collections.Generic;
	using global::Sharpen;

	/// <summary>
	/// The schema always holds one extra entity, user_defined_entity, created by the Schema
	/// constructor.
	/// </summary>
	public class Entity : NamedItem
	{
		public bool isAbstract;

		/// <summary>Supertype entities.</summary>
		/// <remarks>Supertype entities. List can be empty.</remarks>
		/// <returns>List of entities.</returns>
		public AList<Entity> supertypes = new AList<Entity>();

		/// <summary>Named attributes.</summary>
		/// <remarks>
		/// Named attributes.
		/// It includes inverse attributes.
		/// List cannot be empty.
		/// </remarks>
		public AList<Attr> attrs = new AList<Attr>();

		public override NIType GetNIType()
		{
			return NIType.Entity;
		}
	}
}
