namespace Melvedex.Express.express.model
{
	using global::Sharpen;

	/// <summary>
	/// Base of types and entities; schema is set only by Schema.Postprocess, so the lookups here
	/// need that call first.
	/// </summary>
	public abstract class NamedItem
	{
		public string name;

		internal Schema schema;

		/// <summary>Returns the select type where this item is found, if any.</summary>
		/// <remarks>
		/// Returns the select type where this item is found, if any.
		/// The name of this object should represent the name of the entity/type.
		/// </remarks>
		public virtual AList<NamedItem> FoundInSelects()
		{
			return schema.selectedItems.Get(this);
		}

		/// <summary>Returns the kind of the item.</summary>
		public abstract NIType GetNIType();
	}
}
