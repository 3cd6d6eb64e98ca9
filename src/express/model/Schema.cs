/*
 * Holds every named type and entity of a schema, plus indexes derived from them. The constructor
 * seeds one built-in entity. A reader then fills namedItems and calls Postprocess once, which
 * links each item back to this schema and builds the select and category indexes that DefType and
 * NamedItem query afterwards.
 */
namespace Melvedex.Express.express.model
{
	using System;
	using System.Collections.Generic;
	using global::Sharpen;

	public class Schema
	{
		public string name;

		/// <summary>List of entites and types.</summary>
		/// <remarks>List of entites and types. List must not be empty.</remarks>
		public Dictionary<string, NamedItem> namedItems = new Dictionary<string, NamedItem>
			();

		/// <summary>
		/// Maps each select member to the defined types whose select lists it, with no duplicates.
		/// </summary>
		internal Dictionary<NamedItem, AList<NamedItem>> selectedItems = new Dictionary<NamedItem
			, AList<NamedItem>>();

		internal Dictionary<NamedItem, NamedItem> selectParents = new Dictionary<NamedItem
			, NamedItem>();

		internal HashSet<DefType> basedOnEnum = new HashSet<DefType>();

		internal HashSet<DefType> basedOnAggr = new HashSet<DefType>();

		internal HashSet<DefType> basedOnEntity = new HashSet<DefType>();

		internal HashSet<DefType> basedOnSelect = new HashSet<DefType>();

		public Schema()
		{
			// Every schema starts with user_defined_entity, which has an optional Name of STRING
			// and an optional Attributes, a LIST from 0 to ? of GENERIC.
			Entity o = new Entity();
			o.name = "user_defined_entity";
			namedItems.Put(o.name, o);
			Attr a = new Attr("Name", new ExpTypeDef("STRING"));
			a.isOptional = true;
			o.attrs.AddItem(a);
			Attr a2 = new Attr("Attributes", new ExpTypeDef(new Aggr("LIST", new ExpTypeDef(
				"GENERIC"), "0", "?", false, false)));
			a2.isOptional = true;
			o.attrs.AddItem(a2);
		}

		public virtual void Postprocess()
		{
			// Back links are set in a first pass, so every item can reach the indexes whatever the
			// key order.
			foreach (string key in namedItems.Keys)
			{
				NamedItem ni = namedItems.Get(key);
				ni.schema = this;
			}
			foreach (string key in namedItems.Keys)
			{
				NamedItem o = namedItems.Get(key);
				if (o is DefType && ((DefType)o).basetype.sel != null)
				{
					Select sel = ((DefType)o).basetype.sel;
					for (int i = 0; i < sel.items.Length; i++)
					{
						if (sel.items[i] == null)
						{
							// An unresolved select member stops processing and names the type that
							// holds it.
							throw new RuntimeException("Null basetype select ref in "
								 + o.name);
						}
						AList<NamedItem> lst = selectedItems.Get(sel.items[i]);
						if (lst == null)
						{
							selectedItems.Put(sel.items[i], lst = new AList<NamedItem>());
						}
						if (!lst.Contains(o))
						{
							lst.AddItem(o);
						}
					}
				}
				if (o is DefType)
				{
					bool isSel = false;
					bool isAggr = false;
					bool isEnum = false;
					bool isEntity = false;
					DefType dt = (DefType)o;
					// Follows aliases of other defined types to the first definition that is not
					// one, and classifies this type by that definition. For example, if b is a
					// SELECT and a is defined as b, then a counts as select based. A base that is
					// an entity ends the walk at once.
					while (dt != null)
					{
						if (dt.basetype.named != null && !(dt.basetype.named is Entity))
						{
							dt = (DefType)dt.basetype.named;
						}
						else
						{
							if (dt.basetype.sel != null)
							{
								isSel = true;
							}
							if (dt.basetype.aggr != null)
							{
								isAggr = true;
							}
							if (dt.basetype.enu != null)
							{
								isEnum = true;
							}
							if (dt.basetype.named != null && dt.basetype.named is Entity)
							{
								isEntity = true;
							}
							break;
						}
					}
					if (isEnum)
					{
						basedOnEnum.Add((DefType)o);
					}
					if (isEntity)
					{
						basedOnEntity.Add((DefType)o);
					}
					if (isAggr)
					{
						basedOnAggr.Add((DefType)o);
					}
					if (isSel)
					{
						basedOnSelect.Add((DefType)o);
						// For a select-based alias, its target is mapped to the first alias
						// reached; later aliases of the same target are ignored.
						if (((DefType)o).basetype.named != null && !selectParents.ContainsKey(((DefType)o
							).basetype.named))
						{
							selectParents.Put(((DefType)o).basetype.named, o);
						}
					}
				}
			}
		}
	}
}
