/*
 * Translates an EXPRESS schema into a Module of object-oriented types, built lazily on the first
 * GetModule call. Translate first registers the predefined types. It then creates one empty
 * IfaceOrCls per schema item, and only after that fills in supertypes, annotations, properties and
 * select membership, so items can refer to each other in any order. Three dictionaries link schema
 * items, types and properties in both directions. Static tables map EXPRESS names such as REAL to
 * OO names, in a value form and a reference form. Translate replaces module but keeps the
 * dictionaries, so it runs once per generator.
 */
using System;
using System.Collections.Generic;
using Melvedex.Express.express.model;
using Melvedex.Express.oo.model;

namespace Melvedex.Express.oo.ifacebased {
	public class AbstractGenerator : Melvedex.Express.oo.Generator {

		/// <summary>
		/// Null until Translate runs; typesByName holds predefined names, schema item names and the
		/// generated DefinedType wrapper and aggregate names.
		/// </summary>
		protected internal Module module;
		protected internal Dictionary<NamedItem, NamedType> _ni2nt = new Dictionary<NamedItem, NamedType>();
		/// <summary>
		/// A type with no entry here is predefined or generated, and TranslateContents skips it.
		/// </summary>
		protected internal Dictionary<NamedType, NamedItem> _nt2ni = new Dictionary<NamedType, NamedItem>();
		/// <summary>
		/// Filled by TranslateContentsProperties, one entry per generated Prop.
		/// </summary>
		protected internal Dictionary<Prop, Attr> _prop2attr = new Dictionary<Prop, Attr>();
		/// <summary>
		/// Filled once by the static constructor; name lookups go through Edm2OO.
		/// </summary>
		protected internal static Dictionary<string, string> edm2OO = new Dictionary<string, string>();
		protected internal static Dictionary<string, string> edm2OORef = new Dictionary<string, string>();
		/// <summary>
		/// The predef arrays are parallel, 23 entries each, matched by index. True marks ARRAY
		/// through INVERSEBAG (indexes 10 to 15). RegisterPredefined skips these, because aggregate
		/// types are built per element type in TranslateContents.
		/// </summary>
		protected internal static bool[] predefAggr = new bool[] { false, false, false, false, false, false, false, false, false, false, true, true, true, true, true, true, false, false, false, false, false, false, false };
		protected internal static string[] predefEdm = new string[] { "GENERIC", "GENERIC_ENTITY", "ENTITY_IFACE", "ENTITY_CLASS", "NUMBER", "REAL", "STRING", "INTEGER", "BOOLEAN", "LOGICAL", "ARRAY", "LIST", "BAG", "SET", "INVERSESET", "INVERSEBAG", "BINARY", "_BLOB", "_DATETIME", "_FILE", "_TIMESTAMP", "_SIMPLEID", "_INDEX" };
		protected internal static string[] predefOO = new string[] { "Object", "EntityType", "EntityType", "EntityTypeBase", "double", "double", "String", "long", "boolean", "LogicalType", "ArrayType", "ListType", "BagType", "SetType", "InverseType", "InverseType", "String", "_BLOB", "Date", "long", "Date", "_SIMPLEID", "_INDEX" };
		/// <summary>
		/// Boxed forms such as Double and Long, used for single-valued simple attributes and for
		/// ARRAY elements.
		/// </summary>
		protected internal static string[] predefOORef = new string[] { "Object", "EntityType", "EntityType", "EntityTypeBase", "Double", "Double", "String", "Long", "Boolean", "LogicalType", "ArrayType", "ListType", "BagType", "SetType", "InverseType", "InverseType", "String", "_BLOB", "Date", "Long", "Date", "_SIMPLEID", "_INDEX" };

		/// <summary>
		/// Pairs the arrays by index, so edm2OO["REAL"] is "double" and edm2OORef["REAL"] is
		/// "Double"; NUMBER and REAL map to the same name.
		/// </summary>
		static AbstractGenerator() {
			for (int i = 0; i < predefEdm.Length; i++) {
				edm2OO[predefEdm[i]] = predefOO[i];
			}
			for (int i = 0; i < predefEdm.Length; i++) {
				edm2OORef[predefEdm[i]] = predefOORef[i];
			}
		}

		/// <summary>
		/// Returns its argument so the call can be nested; a second entry for the same item
		/// replaces the first.
		/// </summary>
		protected internal virtual NamedItem AddNi2nt(NamedItem ni, NamedType nt) {
			_ni2nt[ni] = nt;
			return ni;
		}

		/// <summary>
		/// Gives null for an unmapped item instead of throwing.
		/// </summary>
		protected internal virtual NamedType Ni2nt(NamedItem ni) {
			NamedType nt;
			_ni2nt.TryGetValue(ni, out nt);
			return nt;
		}

		protected internal virtual NamedType AddNt2ni(NamedType nt, NamedItem ni) {
			_nt2ni[nt] = ni;
			return nt;
		}

		protected internal virtual NamedItem Nt2ni(NamedType nt) {
			NamedItem ni;
			_nt2ni.TryGetValue(nt, out ni);
			return ni;
		}

		protected internal virtual Prop AddProp2attr(Prop prop, Attr attr) {
			_prop2attr[prop] = attr;
			return prop;
		}

		protected internal virtual Attr Prop2attr(Prop prop) {
			Attr attr;
			_prop2attr.TryGetValue(prop, out attr);
			return attr;
		}

		public AbstractGenerator(Schema schema)
			: base(schema) {
		}

		/// <summary>
		/// Gives null for an absent name, which lets TranslateContents reuse an aggregate type an
		/// earlier defined type already registered.
		/// </summary>
		private NamedType LookupType(string name) {
			NamedType nt;
			module.typesByName.TryGetValue(name, out nt);
			return nt;
		}

		/// <summary>
		/// Names outside the table pass through unchanged: Edm2OO("INTEGER", true) gives "Long",
		/// while a schema name such as "Room" stays "Room".
		/// </summary>
		protected internal virtual string Edm2OO(string typeName, bool @ref) {
			if (!@ref) {
				if (!edm2OO.ContainsKey(typeName)) {
					return typeName;
				}
				return edm2OO[typeName];
			} else {
				if (!edm2OORef.ContainsKey(typeName)) {
					return typeName;
				}
				return edm2OORef[typeName];
			}
		}

		protected internal virtual string DefinedType(string valueType) {
			return DefinedType(valueType, null);
		}

		/// <summary>
		/// DefinedType("double") gives "DefinedTypePrimitiveType&lt;double&gt;";
		/// DefinedType("ListType&lt;double&gt;", "double") gives
		/// "DefinedTypeAggregateType&lt;ListType&lt;double&gt;,double&gt;".
		/// </summary>
		protected internal virtual string DefinedType(string valueType, string aggrElementType) {
			return "DefinedType" + (aggrElementType != null ? "AggregateType" : "PrimitiveType") + "<" + valueType + (aggrElementType != null ? "," + aggrElementType : string.Empty) + ">";
		}

		/// <summary>
		/// For each non-aggregate entry, registers the value name, the reference name and a wrapper
		/// over each. The wrapper's second array holds the plain type, read back from typesByName,
		/// so the plain type must be registered first. Shared names such as "String" are simply
		/// written again.
		/// </summary>
		protected internal virtual void RegisterPredefined() {
			for (int i = 0; i < predefOO.Length; i++) {
				if (predefAggr[i]) {
					continue;
				}
				module.typesByName[predefOO[i]] = new ClsPredef(predefOO[i]);
				module.typesByName[predefOORef[i]] = new ClsPredef(predefOORef[i]);
				module.typesByName[DefinedType(predefOO[i])] = new ClsPredef(DefinedType(predefOO[i]), new IfaceOrCls[][] { new IfaceOrCls[0], new IfaceOrCls[] { (IfaceOrCls)module.typesByName[predefOO[i]] } });
				module.typesByName[DefinedType(predefOORef[i])] = new ClsPredef(DefinedType(predefOORef[i]), new IfaceOrCls[][] { new IfaceOrCls[0], new IfaceOrCls[] { (IfaceOrCls)module.typesByName[predefOORef[i]] } });
			}
		}

		/// <summary>
		/// Predefined types come first because TranslateContents looks up their wrappers; names
		/// come before contents so Ni2nt finds every item.
		/// </summary>
		protected internal virtual void Translate() {
			module = new Module(schema.name);
			RegisterPredefined();
			TranslateNames();
			TranslateContents();
		}

		/// <summary>
		/// The first pass creates one empty type per schema item so that forward references resolve
		/// in the second pass. Kind 1 is given to primitive, enum, aggregate and entity-based defined types, and
		/// kind 0 to selects and entities.
		/// </summary>
		protected internal virtual void TranslateNames() {
			foreach (string key in schema.namedItems.Keys) {
				NamedItem ni = schema.namedItems[key];
				NamedType nt = null;
				string name = ni.name;
				switch (ni.GetNIType()) {
				case NIType.DefTypePrimitive:
				case NIType.DefTypeEnum:
					nt = AddNt2ni(new IfaceOrCls(name, IfaceOrCls.CLASS), ni);
					break;
				case NIType.DefTypeAggr:
				case NIType.DefTypeEntity:
					nt = AddNt2ni(new IfaceOrCls(name, IfaceOrCls.CLASS), ni);
					break;
				case NIType.DefTypeSelect:
					nt = AddNt2ni(new IfaceOrCls(name, IfaceOrCls.IFACE), ni);
					break;
				case NIType.Entity:
					nt = AddNt2ni(new IfaceOrCls(name, IfaceOrCls.IFACE), ni);
					break;
				}
				// Schema names share typesByName with predefined names, so an item named like a
				// predefined type replaces it.
				module.typesByName[name] = nt;
				AddNi2nt(ni, nt);
			}
		}

		/// <summary>
		/// A class with no constructors of its own takes those of its first supertype. For B
		/// extends A extends a wrapper, the call on B recurses to A, fills A, then B. Interfaces
		/// and types that already have constructors return their own.
		/// </summary>
		protected internal virtual IfaceOrCls[][] MakeConstructorsFromParent(NamedType nt) {
			IfaceOrCls strongType = nt as IfaceOrCls;
			if (strongType != null && strongType.constructors == null && strongType.kind == IfaceOrCls.CLASS && strongType.extend != null && strongType.extend.Length > 0) {
				strongType.constructors = MakeConstructorsFromParent(strongType.extend[0]);
			}
			return strongType == null ? null : strongType.constructors;
		}

		protected internal virtual void TranslateContents() {
			// The keys are copied first because this loop adds enum, aggregate and wrapper types
			// to typesByName, and adding while enumerating the dictionary would throw
			// InvalidOperationException.
			string[] typeNames = new List<string>(module.typesByName.Keys).ToArray();
			foreach (string typeName in typeNames) {
				NamedType nt = module.typesByName[typeName];
				if (Nt2ni(nt) == null)
					continue;
				DefType defType = Nt2ni(nt) as DefType;
				IfaceOrCls itf = nt as IfaceOrCls;
				switch (Nt2ni(nt).GetNIType()) {
				case NIType.DefTypePrimitive:
					if (defType.basetype.named != null) {
						itf.extend = new IfaceOrCls[] { (IfaceOrCls)Ni2nt(defType.basetype.named) };
					} else {
						// A simple name outside the predefined non-aggregate entries has no
						// registered wrapper, so the indexer throws KeyNotFoundException.
						itf.extend = new IfaceOrCls[] { (IfaceOrCls)module.typesByName[DefinedType(Edm2OO(defType.basetype.simple, false))] };
					}
					itf.annot = new Annot(Annot.EDMDefinedType, defType.name, new string[] { Annot.BASEDON, Annot.EDMDefinedTypeEnum + ".PRIMITIVE", defType.basetype.named != null ? defType.basetype.named.name : "PRIMITIVE" });
					break;
				case NIType.DefTypeEnum:
					if (defType.basetype.named != null) {
						itf.extend = new IfaceOrCls[] { (IfaceOrCls)Ni2nt(defType.basetype.named) };
					} else {
						// For a type Color this makes "ColorEnum" and a wrapper over it. The
						// wrapper is reachable only through this type's extend, not through
						// typesByName.
						ClsPredefEnum predefClsEnum = new ClsPredefEnum(nt.name + "Enum", defType.basetype.enu.items);
						module.typesByName[predefClsEnum.name] = predefClsEnum;
						ClsPredef predefCls = new ClsPredef(DefinedType(predefClsEnum.name), new IfaceOrCls[][] { new IfaceOrCls[0], new IfaceOrCls[] { (IfaceOrCls)module.typesByName[nt.name + "Enum"] } });
						itf.extend = new IfaceOrCls[] { predefCls };
					}
					itf.annot = new Annot(Annot.EDMDefinedType, defType.name, new string[] { Annot.BASEDON, Annot.EDMDefinedTypeEnum + ".ENUMERATION", Annot.TYPE, "\"" + (defType.basetype.named != null ? defType.basetype.named.name : "ENUMERATION") + "\"" });
					break;
				case NIType.DefTypeAggr:
					string pText = string.Empty;
					// With a named base, pText stays empty and the annotation uses the base's name
					// instead.
					if (defType.basetype.named != null) {
						itf.extend = new IfaceOrCls[] { (IfaceOrCls)Ni2nt(defType.basetype.named) };
					}
					else {
						ExpType elementType = null;
						string aggrName = string.Empty;
						string elementName = null;
						int levels = 0;
						// Builds the OO aggregate name and the annotation text level by level. For
						// LIST[1:?] OF REAL this gives aggrName = "ListType<double>", elementName = "double" and
						// pText "LIST[1:?] OF PRIMITIVE". An ARRAY uses the reference name, e.g.
						// "ArrayType<Double>".
						for (Aggr aggr = defType.basetype.aggr; aggr != null; aggr = aggr.type.aggr) {
							levels++;
							aggrName += Edm2OO(aggr.kind, false) + "<";
							pText += aggr.kind + "[" + aggr.low + ":" + aggr.high + "] OF " + (aggr.optional ? "OPTIONAL " : string.Empty) + (aggr.unique ? "UNIQUE " : string.Empty);
							if (aggr.type.simple != null) {
								aggrName += module.typesByName[Edm2OO(aggr.type.simple, aggr.kind.Equals("ARRAY"))].name;
							}
							else if (aggr.type.named != null) {
								aggrName += Ni2nt(aggr.type.named).name;
							}
							elementType = aggr.type;
						}
						pText += elementType.simple != null ? "PRIMITIVE" : elementType.named.name;
						// One '>' per level closes the names opened above. LIST OF SET OF INTEGER
						// ends as "ListType<SetType<long>>", because an outer level whose element
						// is an aggregate adds no element name; its elementName is
						// "SetType<long>".
						for (int i = 0; i < levels; i++) {
							aggrName += ">";
						}
						// elementName is the text between the first '<' and the last '>', i.e. the
						// element part of aggrName.
						elementName = aggrName.Substring(aggrName.IndexOf('<') + 1, aggrName.LastIndexOf('>') - (aggrName.IndexOf('<') + 1));
						// Aggregate types and wrappers are shared by name: the first defined type
						// over "ListType<double>" creates them, and later ones reuse them.
						IfaceOrCls aggrType = (IfaceOrCls)LookupType(aggrName);
						if (aggrType == null) {
							module.typesByName[aggrName] = aggrType = new ClsPredef(aggrName);
						}
						IfaceOrCls aggrWrapper = (IfaceOrCls)LookupType(DefinedType(aggrName, elementName));
						if (aggrWrapper == null) {
							module.typesByName[DefinedType(aggrName, elementName)] = aggrWrapper = new ClsPredef(DefinedType(aggrName, elementName), new IfaceOrCls[][] { new IfaceOrCls[0], new IfaceOrCls[] { (IfaceOrCls)module.typesByName[aggrName] } });
						}
						itf.extend = new IfaceOrCls[] { aggrWrapper };
					}
					itf.annot = new Annot(Annot.EDMDefinedType, defType.name, new string[] { Annot.BASEDON, Annot.EDMDefinedTypeEnum + ".AGGREGATE", Annot.TYPE, "\"" + (defType.basetype.named != null ? defType.basetype.named.name : pText) + "\"" });
					break;
				case NIType.DefTypeEntity:
					itf.extend = new IfaceOrCls[] { (IfaceOrCls)Ni2nt(defType.basetype.named) };
					itf.annot = new Annot(Annot.EDMDefinedType, defType.name, new string[] { Annot.BASEDON, Annot.EDMDefinedTypeEnum + ".ENTITY", Annot.TYPE, "\"" + defType.basetype.named.name + "\"" });
					break;
				case NIType.DefTypeSelect:
					if (defType.ParentSelect() != null) {
						itf.extend = new IfaceOrCls[] { (IfaceOrCls)Ni2nt(defType.basetype.named) };
					}
					itf.annot = new Annot(Annot.EDMDefinedType, defType.name, new string[] { Annot.BASEDON, Annot.EDMDefinedTypeEnum + ".SELECT", Annot.TYPE, "\"" + (defType.ParentSelect() != null ? defType.basetype.named.name : "SELECT") + "\"" });
					break;
				case NIType.Entity:
					Entity entity = (Entity)Nt2ni(nt);
					// With the kinds TranslateNames assigns, entities are interfaces, so a root
					// entity extends "EntityType"; a class would extend "EntityTypeBase".
					if (entity.supertypes.Count == 0) {
						itf.extend = new IfaceOrCls[] { (IfaceOrCls)module.typesByName[Edm2OO(itf.kind == IfaceOrCls.IFACE ? "ENTITY_IFACE" : "ENTITY_CLASS", false)] };
					} else {
						// Supertypes keep their declared order; extend[0] is the parent
						// MakeConstructorsFromParent follows.
						itf.extend = new IfaceOrCls[entity.supertypes.Count];
						for (int i = 0; i < entity.supertypes.Count; i++) {
							itf.extend[i] = (IfaceOrCls)Ni2nt(entity.supertypes[i]);
						}
					}
					TranslateContentsProperties(itf);
					itf.annot = new Annot(Annot.EDMEntity, entity.name, entity.isAbstract ? new string[] { Annot.ISABSTRACT, "true" } : null);
					break;
				}
				// When FoundInSelects gives a list, impl gets the type of each listed select in
				// order.
				List<NamedItem> hierarchies = Nt2ni(nt).FoundInSelects();
				if (hierarchies != null) {
					itf.impl = new IfaceOrCls[hierarchies.Count];
					for (int i = 0; i < hierarchies.Count; i++) {
						itf.impl[i] = (IfaceOrCls)Ni2nt(hierarchies[i]);
					}
				}
			}
			// A second pass, because constructors follow extend chains, which are complete only
			// after the first loop has set extend on every type.
			foreach (string typeName in typeNames) {
				NamedType nt = module.typesByName[typeName];
				if (Nt2ni(nt) == null)
					continue;
				MakeConstructorsFromParent(nt);
			}
		}

		/// <summary>
		/// Makes one Prop per attribute the entity declares itself, in declared order; inherited
		/// attributes are not repeated.
		/// </summary>
		protected internal virtual void TranslateContentsProperties(IfaceOrCls nt) {
			if (Nt2ni(nt) is Entity) {
				List<Prop> props = new List<Prop>();
				Entity entity = (Entity)Nt2ni(nt);
				foreach (Attr attr in entity.attrs) {
					string name = attr.name;
					if (attr.isRedeclarationOf != null) {
						// Area redeclared in Room becomes "AreaRedeclaredInRoom", so it does not
						// clash with the inherited property; the annotation keeps the plain name.
						name = name + "RedeclaredIn" + nt.name;
					}
					Prop prop = AddProp2attr(new Prop(name), attr);
					prop.nullable = attr.isOptional;
					// The annotation text is key/value pairs: ISDERIVEDBY, ISINVERSEFOR,
					// ISREDECLARATIONOF and ISOPTIONAL each when present, then TYPE always.
					List<string> annotText = null;
					if (attr.isDerivedBy != null) {
						if (annotText == null) {
							annotText = new List<string>();
						}
						annotText.Add(Annot.ISDERIVEDBY);
						// Backslashes are doubled, and newlines, returns and tabs become spaces,
						// so the derivation expression fits on one quoted line.
						annotText.Add("\"" + attr.isDerivedBy.Replace("\\", "\\\\").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ') + "\"");
					}
					if (attr.isInverseFor != null) {
						if (annotText == null) {
							annotText = new List<string>();
						}
						annotText.Add(Annot.ISINVERSEFOR);
						annotText.Add("\"" + attr.isInverseFor + "\"");
					}
					if (attr.isRedeclarationOf != null) {
						if (annotText == null) {
							annotText = new List<string>();
						}
						annotText.Add(Annot.ISREDECLARATIONOF);
						annotText.Add("\"" + attr.isRedeclarationOf + "\"");
					}
					if (attr.isOptional) {
						if (annotText == null) {
							annotText = new List<string>();
						}
						annotText.Add(Annot.ISOPTIONAL);
						annotText.Add("\"true\"");
					}
					ExpType expType = attr.type;
					string aggr = null;
					string pText = string.Empty;
					if (attr.type.aggr != null) {
						List<string> aggrs = new List<string>();
						for (Aggr aggrstep = attr.type.aggr; aggrstep != null; aggrstep = aggrstep.type.aggr) {
							// One OO name per level, outermost first. An inverse attribute
							// prefixes INVERSE, so SET gives "InverseType". After the loop, aggr
							// holds the innermost kind.
							aggrs.Add(Edm2OO((attr.isInverseFor != null ? "INVERSE" : string.Empty) + (aggr = aggrstep.kind), false));
							pText += aggrstep.kind + "[" + aggrstep.low + ":" + aggrstep.high + "] OF " + (aggrstep.optional ? "OPTIONAL " : string.Empty) + (aggrstep.unique ? "UNIQUE " : string.Empty);
							// expType ends as the element type of the innermost level.
							if (aggrstep.type.aggr == null) {
								expType = aggrstep.type;
							}
						}
						prop.aggrs = aggrs.ToArray();
					}
					pText += expType.simple != null ? "PRIMITIVE" : expType.named.name;
					if (annotText == null) {
						annotText = new List<string>();
					}
					annotText.Add(Annot.TYPE);
					annotText.Add("\"" + pText + "\"");
					prop.annot = new Annot(Annot.EDMATTRIBUTE, attr.name, annotText == null ? null : annotText.ToArray());
					if (expType.simple != null) {
						// The reference name is used for a single value or an ARRAY element, the
						// value name inside other aggregates. INTEGER alone gives "Long"; in a
						// LIST it gives "long".
						prop.ptype = module.typesByName[Edm2OO(expType.simple, "ARRAY".Equals(aggr) || prop.aggrs == null)];
					}
					else {
						if (expType.named != null) {
							prop.ptype = Ni2nt(expType.named);
						}
						else {
							throw new Exception("null type content: " + expType);
						}
					}
					// Properties default to public get and set. Derived ones are read-only only on
					// classes; inverse ones are always read-only.
					prop.access = PropAccessEnum.PublicAll;
					if (attr.isDerivedBy != null && nt.kind != IfaceOrCls.IFACE) {
						prop.access = PropAccessEnum.PublicGet;
					}
					if (attr.isInverseFor != null) {
						prop.access = PropAccessEnum.PublicGet;
					}
					props.Add(prop);
				}
				nt.props = props.ToArray();
			}
		}

		/// <summary>
		/// Translates on the first call only; later calls return the same module.
		/// </summary>
		public override Module GetModule() {
			if (module == null) {
				Translate();
			}
			return module;
		}

	}

}
