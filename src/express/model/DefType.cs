namespace Melvedex.Express.express.model
{
	using Sharpen;

	/// <summary>A defined type can be of following categories.</summary>
	/// <remarks>
	/// A defined type can be of following categories.
	/// <ul>
	/// <li>primitive</li>
	/// <li>enumeration</li>
	/// <li>aggregated</li>
	/// <li>select type</li>
	/// <li>based on an entity</li>
	/// </ul>
	/// </remarks>
	public class DefType : NamedItem
	{
		public ExpTypeDef basetype;

		public virtual bool IsBasedOnSelect()
		{
			return schema.basedOnSelect.Contains(this);
		}

		public virtual bool IsBasedOnAggr()
		{
			return schema.basedOnAggr.Contains(this);
		}

		public virtual bool IsBasedOnEnum()
		{
			return schema.basedOnEnum.Contains(this);
		}

		public virtual bool IsBasedOnEntity()
		{
			return schema.basedOnEntity.Contains(this);
		}

		/// <summary>
		/// Returns the first select-based type recorded for the named type this one is based on, or
		/// null when not select-based.
		/// </summary>
		public virtual NamedItem ParentSelect()
		{
			if (!IsBasedOnSelect())
			{
				return null;
			}
			return schema.selectParents.Get(basetype.named);
		}

		/// <summary>
		/// Checks run in this order, so a type in several sets reports the first match.
		/// </summary>
		public override NIType GetNIType()
		{
			if (IsBasedOnSelect())
			{
				return NIType.DefTypeSelect;
			}
			if (IsBasedOnAggr())
			{
				return NIType.DefTypeAggr;
			}
			if (IsBasedOnEnum())
			{
				return NIType.DefTypeEnum;
			}
			if (IsBasedOnEntity())
			{
				return NIType.DefTypeEntity;
			}
			return NIType.DefTypePrimitive;
		}
	}
}
