/*
 * Builds the schema model from an XML export, reading the file only on the first GetSchema call.
 * ReadSchema parses the file, takes its name from the first schema element, and gathers all type
 * and entity elements anywhere under the root. Three passes must run in this order. ReadNamed
 * registers an empty DefType or Entity under each name, so that ReadTypes and ReadEntities, which
 * fill these in, can resolve names that appear later in the file. ReadTypeDef turns one element
 * into an ExpTypeDef for both later passes, and Schema.Postprocess then builds the cross indexes.
 */
namespace Melvedex.Express.express.expxml
{
	using System.Xml;
	using Melvedex.Express.express;
	using Melvedex.Express.express.model;
	using global::Sharpen;

	/// <summary>
	/// Read exp file in xml format.
	/// </summary>
	public class SchemaReader : Melvedex.Express.express.SchemaReader
	{
		private string schemaFileName;

		/// <summary>
		/// Null until ReadSchema runs; GetSchema checks it so the file is parsed once.
		/// </summary>
		private Schema schema;

		public SchemaReader(string schemaFileName)
		{
			this.schemaFileName = schemaFileName;
		}

		/// <exception cref="System.Exception"></exception>
		private void ReadNamed(XmlNodeList types, XmlNodeList entities)
		{
			//read types and entities and their names
			for (int i = 0; i < types.Count; i++)
			{
				XmlElement t = (XmlElement)types.Item(i);
				DefType type = new DefType();
				type.name = t.GetAttribute("name");
				if (type.name == null)
				{
					System.Console.Out.WriteLine("null name: " + t);
				}
				schema.namedItems.Put(type.name, type);
			}
			for (int i = 0; i < entities.Count; i++)
			{
				XmlElement e = (XmlElement)entities.Item(i);
				Entity entity = new Entity();
				entity.name = e.GetAttribute("name");
				if (entity.name == null)
				{
					System.Console.Out.WriteLine("null name: " + e);
				}
				schema.namedItems.Put(entity.name, entity);
			}
		}

		/// <exception cref="System.Exception"></exception>
		private ExpTypeDef ReadTypeDef(XmlElement e, Attr attr)
		{
			// The checks below run in sequence, and each match overwrites type, so a later kind
			// wins: builtintype, then typename, enumeration and select. GetElementsByTagName
			// searches all descendants, not only direct children.
			ExpTypeDef type = null;
			XmlNodeList nodeList = null;
			nodeList = e.GetElementsByTagName("builtintype");
			if (nodeList.Count > 0)
			{
				type = new ExpTypeDef(((XmlElement)nodeList.Item(0)).GetAttribute("type").ToUpper
					());
			}
			nodeList = e.GetElementsByTagName("typename");
			if (nodeList.Count > 0)
			{
				type = new ExpTypeDef(schema.namedItems.Get((((XmlElement)nodeList.Item(0)).GetAttribute
					("name"))));
				// When the name is not registered, GENERIC and GENERIC_ENTITY become simple types
				// spelled in upper case. The message below is printed in either case.
				if (type.named == null)
				{
					if (Sharpen.Runtime.EqualsIgnoreCase("GENERIC_ENTITY", ((XmlElement)nodeList.Item(0)).GetAttribute("name"
						)) || Sharpen.Runtime.EqualsIgnoreCase("GENERIC", ((XmlElement)nodeList.Item(0)).GetAttribute("name"))
						)
					{
						type = new ExpTypeDef(((XmlElement)nodeList.Item(0)).GetAttribute("name").ToUpper()
							);
					}
					System.Console.Out.WriteLine("null type: " + ((XmlElement)nodeList.Item(0)).GetAttribute
						("name"));
				}
			}
			nodeList = e.GetElementsByTagName("enumeration");
			if (nodeList.Count > 0)
			{
				type = new ExpTypeDef(new Melvedex.Express.express.model.Enu(((XmlElement)nodeList.Item
					(0)).GetAttribute("items")));
			}
			nodeList = e.GetElementsByTagName("select");
			if (nodeList.Count > 0)
			{
				type = new ExpTypeDef(new Melvedex.Express.express.model.Select(schema, ((XmlElement)nodeList
					.Item(0)).GetAttribute("selectitems")));
			}
			nodeList = e.GetElementsByTagName("aggregate");
			// Each aggregate wraps the type built so far, going from the last aggregate in
			// document order back to the first, so the first becomes the outermost. For example,
			// with aggregates LIST then SET and the type INTEGER, i=1 gives SET of INTEGER and i=0
			// gives LIST of that.
			for (int i = nodeList.Count - 1; i >= 0; i--)
			{
				XmlElement agg = (XmlElement)nodeList.Item(i);
				type = new ExpTypeDef(new Aggr(agg.GetAttribute("type").ToUpper(), type, agg.GetAttribute
					("lower"), agg.GetAttribute("upper"), "YES".Equals(agg.GetAttribute("optional")), 
					"YES".Equals(agg.GetAttribute("unique"))));
			}
			// An inverse element drops whatever was found above and points at the named entity.
			// Without an inverse.aggregate child it is wrapped as a SET with bounds 0 and 1.
			if ("inverse".Equals(e.Name))
			{
				type = new ExpTypeDef(schema.namedItems.Get((e.GetAttribute("entity"))));
				if (type.named == null)
				{
					System.Console.Out.WriteLine("null type: " + e.GetAttribute("entity"));
				}
				nodeList = e.GetElementsByTagName("inverse.aggregate");
				if (nodeList.Count > 0)
				{
					type = new ExpTypeDef(new Aggr(((XmlElement)nodeList.Item(0)).GetAttribute("type").ToUpper
						(), type, ((XmlElement)nodeList.Item(0)).GetAttribute("lower"), ((XmlElement)nodeList.Item
						(0)).GetAttribute("upper"), false, false));
				}
				else
				{
					type = new ExpTypeDef(new Aggr("SET", type, "0", "1", false, false));
				}
			}
			if (type == null)
			{
				System.Console.Out.WriteLine("null type: " + e);
			}
			return type;
		}

		/// <exception cref="System.Exception"></exception>
		private void ReadTypes(XmlNodeList types)
		{
			//read defined types
			for (int i = 0; i < types.Count; i++)
			{
				XmlElement t = (XmlElement)types.Item(i);
				DefType type = (DefType)schema.namedItems.Get(t.GetAttribute("name"));
				// The entry comes from ReadNamed under the same name, and the cast expects it to
				// be a DefType.
				type.basetype = ReadTypeDef(t, null);
			}
		}

		/// <exception cref="System.Exception"></exception>
		private void ReadEntities(XmlNodeList entities)
		{
			//read entities
			for (int i = 0; i < entities.Count; i++)
			{
				XmlElement e = (XmlElement)entities.Item(i);
				Entity entity = (Entity)schema.namedItems.Get(e.GetAttribute("name"));
				XmlNodeList nodeList = null;
				if (e.GetAttribute("abstract.supertype") != null)
				{
					entity.isAbstract = Sharpen.Runtime.EqualsIgnoreCase("YES", e.GetAttribute("abstract.supertype"));
				}
				if (e.GetAttribute("supertypes") != null)
				{
					// An empty supertypes value gives no parents; otherwise the names are split on
					// single spaces.
					string[] parents = string.Empty.Equals(e.GetAttribute("supertypes")) ? new string
						[] {  } : e.GetAttribute("supertypes").Split(" ");
					for (int j = 0; j < parents.Length; j++)
					{
						// An unknown supertype name is still added, as null, and is then reported
						// on the console.
						entity.supertypes.AddItem((Entity)schema.namedItems.Get(parents[j]));
						if (schema.namedItems.Get(parents[j]) == null)
						{
							System.Console.Out.WriteLine("null supertype: " + parents[j]);
						}
					}
				}
				// Attributes are appended in three groups: explicit first, then derived, then
				// inverse, each group in document order.
				nodeList = e.GetElementsByTagName("explicit");
				for (int j = 0; j < nodeList.Count; j++)
				{
					XmlElement a = (XmlElement)nodeList.Item(j);
					string aName = a.GetAttribute("name");
					string redeclaredIn = null;
					// A SELF\ prefix marks a redeclared attribute. "SELF\point.x" yields
					// redeclaredIn "point" (the text between the prefix and the last dot) and the
					// name "x".
					if (aName.StartsWith("SELF\\"))
					{
						redeclaredIn = Sharpen.Runtime.Substring(aName, "SELF\\".Length, aName.LastIndexOf('.'));
						aName = Sharpen.Runtime.Substring(aName, aName.LastIndexOf('.') + 1);
					}
					Attr attr = new Attr(aName, ReadTypeDef(a, null));
					if (redeclaredIn != null)
					{
						attr.isRedeclarationOf = redeclaredIn;
					}
					if ("YES".Equals(a.GetAttribute("optional")))
					{
						attr.isOptional = true;
					}
					entity.attrs.AddItem(attr);
				}
				nodeList = e.GetElementsByTagName("derived");
				for (int j = 0; j < nodeList.Count; j++)
				{
					XmlElement a = (XmlElement)nodeList.Item(j);
					string aName = a.GetAttribute("name");
					string redeclaredIn = null;
					if (aName.StartsWith("SELF\\"))
					{
						redeclaredIn = Sharpen.Runtime.Substring(aName, "SELF\\".Length, aName.LastIndexOf('.'));
						aName = Sharpen.Runtime.Substring(aName, aName.LastIndexOf('.') + 1);
					}
					Attr attr = new Attr(aName, ReadTypeDef(a, null));
					if (redeclaredIn != null)
					{
						attr.isRedeclarationOf = redeclaredIn;
					}
					entity.attrs.AddItem(attr);
					// A derived attribute keeps its expression text as given in the file.
					attr.isDerivedBy = a.GetAttribute("expression");
				}
				nodeList = e.GetElementsByTagName("inverse");
				for (int j = 0; j < nodeList.Count; j++)
				{
					XmlElement a = (XmlElement)nodeList.Item(j);
					string aName = a.GetAttribute("name");
					string redeclaredIn = null;
					if (aName.StartsWith("SELF\\"))
					{
						redeclaredIn = Sharpen.Runtime.Substring(aName, "SELF\\".Length, aName.LastIndexOf('.'));
						aName = Sharpen.Runtime.Substring(aName, aName.LastIndexOf('.') + 1);
					}
					Attr attr = new Attr(aName, ReadTypeDef(a, null));
					if (redeclaredIn != null)
					{
						attr.isRedeclarationOf = redeclaredIn;
					}
					entity.attrs.AddItem(attr);
					// An inverse attribute records its counterpart as entity name, a dot, then
					// attribute name.
					attr.isInverseFor = a.GetAttribute("entity") + "." + a.GetAttribute
						("attribute");
				}
			}
		}

		/// <exception cref="System.Exception"></exception>
		private Schema ReadSchema()
		{
			schema = new Schema();
			DocumentBuilderFactory dfactory = DocumentBuilderFactory.NewInstance();
			// The parser is namespace aware and does not validate against any schema.
			dfactory.SetNamespaceAware(true);
			dfactory.SetValidating(false);
			DocumentBuilder db = dfactory.NewDocumentBuilder();
			XmlDocument document = db.Parse(new FileInputStream(schemaFileName));
			XmlElement root = document.DocumentElement;
			XmlNodeList list = root.GetElementsByTagName("schema");
			// Only the first schema element gives the name. Types and entities are collected from
			// the whole document, whichever schema holds them.
			schema.name = ((XmlElement)list.Item(0)).GetAttribute("name");
			//read the types and entities of the schema
			XmlNodeList types = root.GetElementsByTagName("type");
			XmlNodeList entities = root.GetElementsByTagName("entity");
			ReadNamed(types, entities);
			ReadTypes(types);
			ReadEntities(entities);
			// Postprocess must follow the reads, because it indexes select members and classifies
			// the types from their filled basetypes.
			schema.Postprocess();
			return schema;
		}

		public override Schema GetSchema()
		{
			if (schema == null)
			{
				ReadSchema();
			}
			return schema;
		}
	}
}
