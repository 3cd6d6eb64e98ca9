/*
 * Generates the C# implementation sources for the noedm backend. WriteModule emits a <module>_Impl
 * class whose model operations all delegate to ModelFactoryImpl, and WriteNamedTypeContent emits a
 * <type>_Impl class for each named type. Each generated instance stores its values in an object
 * array: slot 0 holds the model and slots 1..n hold attributes. WriteNamedTypeContent first
 * assigns those slots along the single-inheritance chain, then emits properties that read and
 * write the slots through ModelFactoryImpl. Hash attributes are parsed once into hashedAttributes,
 * and the NoWrite field is set for each property before CheckNoWrite reads it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melvedex.Express.oo.model;
namespace Melvedex.Express.sourcegen.cs
{
	public class SourceWriterImplAbstractNoEDM : SourceWriterImplAbstract
	{
		/// <summary>
		/// Maps a type name to the attribute names listed for it in the hash-attribute setting; it
		/// is built on the first WriteNamedTypeContent call and reused for every later type.
		/// </summary>
		protected internal Dictionary<string, HashSet<string>> hashedAttributes;
		/// <summary>
		/// Replacement body for generated setters and _new methods; null means the code is emitted
		/// unchanged.
		/// </summary>
		private string NoWrite;
		/// <summary>
		/// Sets the strings the base writer splices into generated code: the implementation
		/// namespace suffix, and the aggregate constructor and create signatures.
		/// </summary>
		public SourceWriterImplAbstractNoEDM(Module module) : base(module)
		{
			implStr = "noedm";
			aggrInitCode = "(object data) : base(data)";
			aggrCreateCode = "(id)";
		}
		/// <summary>
		/// Writes &lt;module&gt;_Impl.cs into folder; the generated class keeps the model's backing
		/// object in __data and forwards create, delete, selection, options, hash lookups and
		/// transactions to static ModelFactoryImpl members.
		/// </summary>
		internal override void WriteModule(string folder)
		{
			StringBuilder sb = new StringBuilder();
			SourceWriterImplAbstract.AddCommonImports(sb, module.name, implStr);
			sb.Append("namespace Melvedex.Express.schemas." + module.name + ".impl." + implStr + " { \n\n");
			sb.Append("public class " + module.name + "_Impl : Melvedex.Express.schemas." + module.name + "." + module.name + ", NoEDMModel { \n\n");
			sb.Append("  protected object __data;\n");
			sb.Append("  public object __getData() { return __data; }\n");
			sb.Append("  public Type __getSchemaType() { return typeof(Melvedex.Express.schemas." + module.name + "." + module.name + "); }\n");
			sb.Append("  static public object __createInvalid(System.Type type) { if (mfInvalid == null) throw new System.Exception(\"Dummy implemenation not loaded. Type = \" + type); return mfInvalid.getModelInstance(typeof(Melvedex.Express.schemas." + module.name + "." + module.name + "), null).create(type); }\n");
			sb.Append("  public " + module.name + "_Impl(object data) { __data = data; }\n");
			// Only entity types go through ModelFactoryImpl.create; any other type falls back to
			// the base create, which is called without attributeValues.
			sb.Append("  override public object create(System.Type type, object[] attributeValues = null) { if (typeof(EntityType).IsAssignableFrom(type)) return ModelFactoryImpl.create(__getSchemaType(), this, null, type, attributeValues); else return base.create(type); }\n");
			sb.Append("  override public void delete(EntityType inst) { ModelFactoryImpl.delete(((NoEDMObject)inst)); }\n");
			sb.Append("  override public void deleteAll() { ModelFactoryImpl.deleteAll(__getSchemaType(), this); }\n");
			sb.Append("  override public IEnumerable<T> selectInstances<T>(bool subTypes = true) { return ModelFactoryImpl.selectInstances<T>(__getSchemaType(), this, subTypes); }\n");
			sb.Append("  protected override Melvedex.Express.runtime.impl.CommonImportExport.CreateElementDelegate getCreateElementDelegate() { return ModelFactoryImpl._create; }\n");
			sb.Append("  public override void setOption(System.String name, object value) { ModelFactoryImpl.setOption(this, name, value); }\n");
			sb.Append("  public override object getOption(System.String name) { return ModelFactoryImpl.getOption(this, name); }\n");
			sb.Append("  protected override object selectInstancesByHashAttribute(System.Type type, string attrName, object value) { return ModelFactoryImpl.selectInstancesByHashAttribute(__getSchemaType(), this, type, attrName, value); }\n");
			sb.Append("  protected override ModelType.ITransaction getTransactionImpl() { return ModelFactoryImpl._ITransactionImpl; }\n");
			sb.Append("  protected override bool allowsConcurrency() { return true; }\n");
			// Generated instances use themselves as their key (getEntityKey returns this), so
			// finding an instance by key is just a cast.
			sb.Append("  public override EntityType findInstanceByKey(object key) { return (EntityType)key; }\n");
			// Aggregate create methods come from the shared base writer and use the constructor
			// signature set in this class's constructor.
			WriteAggregatesCreateMethods(sb, aggrInitCode, false);
			sb.Append("} \n");
			sb.Append("} \n");
			String2File(new Sharpen.FilePath(folder, module.name + "_Impl.cs"), sb.ToString());
		}
		/// <summary>
		/// Returns code unchanged when NoWrite is null. Otherwise, if code contains a brace, it
		/// keeps everything up to and including the first '{', inserts NoWrite, and keeps
		/// everything from the first '}' on, so a one-line method keeps its signature but gets a
		/// throwing body. Code without a brace, such as a bare setter body, is replaced by NoWrite
		/// entirely.
		/// </summary>
		private string CheckNoWrite(string code)
		{
			if (NoWrite != null)
			{
				if (code.IndexOf('{') != -1)
				{
					return Sharpen.Runtime.Substring(code, 0, code.IndexOf('{') + 1) + NoWrite + Sharpen.Runtime.Substring(code, code.IndexOf('}'));
				}
				return NoWrite;
			}
			else
			{
				return code;
			}
		}
		/// <summary>
		/// Emits the &lt;type&gt;_Impl class for one named type into sb, using hashedAttributes,
		/// NoWrite and the module, options and Aggrs members.
		/// </summary>
		internal override void WriteNamedTypeContent(StringBuilder sb, IfaceOrCls nt)
		{
			// Parses the comma-separated Type.attr list once: "Wall.Tag,Door.Code" gives Wall ->
			// {Tag} and Door -> {Code}; each entry is split at its first '.', and a repeated type
			// name adds to the same set.
			if (hashedAttributes == null)
			{
				hashedAttributes = new Dictionary<string, HashSet<string>>();
				string hashAttributes = GetHashAttributes();
				string[] typeAttrs = (hashAttributes == null) ? new string[0] : Sharpen.Extensions.Split(hashAttributes, ",");
				for (int i = 0; i < typeAttrs.Length; i++)
				{
					string typeName = Sharpen.Runtime.Substring(typeAttrs[i], 0, typeAttrs[i].IndexOf('.'));
					string attrName = Sharpen.Runtime.Substring(typeAttrs[i], typeAttrs[i].IndexOf('.') + 1);
					HashSet<string> hashedNames = Sharpen.Extensions.Get(hashedAttributes, typeName);
					if (hashedNames == null)
					{
						Sharpen.Extensions.Put(hashedAttributes, typeName, hashedNames = new HashSet<string>());
					}
					hashedNames.Add(attrName);
				}
			}
			// Only abstract types get the override modifier on the generated key, facade-type and
			// property members.
			string @override = (nt.kind == IfaceOrCls.ABSTRACT) ? "override " : string.Empty;
			// The _new creator methods are emitted only when options contains the ,New, token.
			bool implementCreateAttrs = options.Contains(",New,");
			sb.Append("public class " + nt.name + "_Impl " + " : " + SourceWriter.FixGenTypeName(nt.name, false) + ", NoEDMObject/*, NoEDMObjectTEMP*/ { \n");
			sb.Append("  protected object __data;\n");
			sb.Append("  public object __getData() { return __data; }\n");
			sb.Append("  public Type __getSchemaType() { return typeof(Melvedex.Express.schemas." + module.name + "." + module.name + "); }\n");
			sb.Append("  static protected Type __facadeType = typeof(" + nt.name + "); \n");
			sb.Append("  public " + @override + " object getEntityKey() { return this; }\n\n");
			sb.Append("  public " + @override + " Type getFacadeType() { return __facadeType; }\n\n");
			// The array is one longer than the attribute names: index 0 keeps the owning model and
			// attribute values start at index 1, matching the slot numbering below.
			sb.Append("  public " + nt.name + "_Impl(object model) { object[] o = new object[__attributeNames.Length + 1]; o[0] = model; __data = o; }\n\n");
			sb.Append("  static public " + nt.name + "_Impl __create(object model) { return new " + nt.name + "_Impl(model); }\n\n");
			// These lines are written as comments in the generated source, so they add no Equals
			// or GetHashCode to the generated class.
			if (nt.annot != null && !nt.annot.@params.ContainsKey(Annot.BASEDON))
			{
				sb.Append(" // public override bool Equals(System.Object obj) { return (obj != null) && (obj is EntityType) && (obj is NoEDMObject) && __data.Equals(((NoEDMObject)obj).__getData()); }\n");
				sb.Append(" // public override int GetHashCode() { return __data.GetHashCode(); }\n\n");
			}
			// Slots start at 1 because slot 0 of the instance array holds the model.
			int slot = 1;
			HashSet<string> hashedProps = new HashSet<string>();
			Dictionary<string, int> attrSlots = new Dictionary<string, int>();
			// Records, for redeclared attributes only, whether the redeclaration is derived.
			Dictionary<string, bool> typeDeclares = new Dictionary<string, bool>();
			Dictionary<string, Prop> typeOverrides = new Dictionary<string, Prop>();
			Sharpen.AList<IfaceOrCls> typehierarchy = new Sharpen.AList<IfaceOrCls>();
			// Follows only the first extend entry of each type, so the list is a single path from
			// nt up to its root.
			for (IfaceOrCls curType = nt; curType != null; curType = ((curType.extend == null || curType.extend.Length == 0) ? null : curType.extend[0]))
			{
				typehierarchy.Add(curType);
			}
			// Walks the chain root first, so inherited attributes get the lowest slots and a
			// subtype keeps its supertypes' layout; for example, if root A declares x and y (slots
			// 1 and 2), subtype B's own z gets slot 3.
			for (int j = typehierarchy.Count - 1; j >= 0; j--)
			{
				IfaceOrCls c = typehierarchy[j];
				for (int k = 0; c.props != null && k < c.props.Length; k++)
				{
					Prop prop = c.props[k];
					// Hashing is looked up by the declaring class's annotation name rather than by
					// nt, so an inherited hashed attribute stays hashed in every subtype.
					if (Sharpen.Extensions.Get(hashedAttributes, c.annot.name) != null && Sharpen.Extensions.Get(hashedAttributes, c.annot.name).Contains(prop.annot.name))
					{
						hashedProps.Add(prop.annot.name);
					}
					// A redeclaration reuses the existing slot; it takes a new one only if the
					// name has no slot yet and the redeclaration is not derived.
					if (typeDeclares.ContainsKey(prop.annot.name) || prop.annot.@params.ContainsKey(Annot.ISREDECLARATIONOF))
					{
						Sharpen.Extensions.Put(typeOverrides, prop.annot.name, prop);
						// The flag is overwritten only if none is recorded yet or the new one is
						// derived, so once a redeclaration in the chain is derived the flag stays
						// true.
						if (!typeDeclares.ContainsKey(prop.annot.name) || prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY))
						{
							Sharpen.Extensions.Put(typeDeclares, prop.annot.name, prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY));
						}
						if (!Sharpen.Extensions.Get(typeDeclares, prop.annot.name) && !attrSlots.ContainsKey(prop.annot.name))
						{
							Sharpen.Extensions.Put(attrSlots, prop.annot.name, slot);
							slot++;
						}
					}
					else
					{
						// Derived attributes are computed on read, so they get no storage slot.
						if (!prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY))
						{
							if (!attrSlots.ContainsKey(prop.annot.name))
							{
								Sharpen.Extensions.Put(attrSlots, prop.annot.name, slot);
								slot++;
							}
							else
							{
								// A plain declaration of a name that already has a slot is
								// rejected unless it is marked as a redeclaration.
								throw new System.Exception("Duplicated prop def: " + prop.annot.name);
							}
						}
					}
				}
			}
			// The second pass emits one property per declared prop, using the slots fixed by the
			// first pass.
			for (int j = typehierarchy.Count - 1; j >= 0; j--)
			{
				IfaceOrCls c = typehierarchy[j];
				for (int l = 0; c.props != null && l < c.props.Length; l++)
				{
					Prop prop = c.props[l];
					string propType = SourceWriter.MakePropertyTypeName(prop, options, Aggrs, true, false);
					int iPos = Sharpen.Extensions.Get(attrSlots, prop.annot.name);
					// NoAccess makes the whole property protected; PublicGet keeps it public but
					// makes the setter protected.
					string accessMode = (prop.access == PropAccessEnum.NoAccess) ? "protected" : "public";
					string getMode = (prop.access == PropAccessEnum.PublicGet) ? "protected " : string.Empty;
					StringBuilder getValue = new StringBuilder(" return (" + propType + ")ModelFactoryImpl.getAttrValue(__getSchemaType(), this, " + iPos + ", typeof(" + propType + ")); ");
					// Derived props, and props whose redeclaration is derived, are read by
					// attribute name through getAttrValueDerived rather than by slot.
					if (prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY) || (typeDeclares.ContainsKey(prop.annot.name) && Sharpen.Extensions.Get(typeDeclares, prop.annot.name)))
					{
						getValue = new StringBuilder(" return (" + propType + ")ModelFactoryImpl.getAttrValueDerived(__getSchemaType(), this, \"" + prop.annot.name + "\", typeof(" + propType + ")); ");
					}
					// NoWrite is cleared for each property and set only for derived,
					// derived-redeclared or inverse attributes, whose setters and _new methods
					// then throw NoWriteException.
					NoWrite = null;
					if ((typeDeclares.ContainsKey(prop.annot.name) && Sharpen.Extensions.Get(typeDeclares, prop.annot.name)) || (prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY) || prop.annot.@params.ContainsKey(Annot.ISINVERSEFOR)))
					{
						NoWrite = " throw new NoWriteException(\"Not allowed to write into redeclared or derived field.\"); ";
					}
					// Hashed attributes pass an extra true argument to setAttrValue.
					string hashed = hashedProps.Contains(prop.annot.name) ? ", true" : string.Empty;
					StringBuilder setValue = new StringBuilder(CheckNoWrite(" ModelFactoryImpl.setAttrValue(__getSchemaType(), this, " + iPos + ", (Object)value, typeof(" + propType + ")" + hashed + "); "));
					sb.Append("  " + @override + accessMode + " " + propType + " " + prop.name + " { get { " + getValue.ToString() + " } " + getMode + "set { " + setValue.ToString() + " } } \n");
					// Creator methods are only for stored, non-inverse props whose type is a named
					// type: aggregates get a parameterless _new through createAttrAggr, while
					// entity types without BASEDON and selects get _new(System.Type) through
					// createAttrElement.
					if (!prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY) && !prop.annot.@params.ContainsKey(Annot.ISINVERSEFOR) && prop.ptype is IfaceOrCls)
					{
						if (prop.aggrs != null || (((IfaceOrCls)prop.ptype).annot != null && "EDMDefinedTypeEnum.AGGREGATE".Equals(Sharpen.Extensions.Get(((IfaceOrCls)prop.ptype).annot.@params, Annot.BASEDON))))
						{
							if (implementCreateAttrs)
							{
								sb.Append(CheckNoWrite("  " + @override + accessMode + " " + propType + " " + prop.name + "_new() { return (" + propType + ")ModelFactoryImpl.createAttrAggr(__getSchemaType(), this, " + iPos + ", typeof(" + propType + "), null); } \n"));
							}
						}
						else
						{
							if (prop.aggrs == null && ((IfaceOrCls)prop.ptype).annot != null && !((IfaceOrCls)prop.ptype).annot.@params.ContainsKey(Annot.BASEDON))
							{
								if (implementCreateAttrs)
								{
									sb.Append(CheckNoWrite("  " + @override + accessMode + " " + propType + " " + prop.name + "_new(System.Type type) { return (" + propType + ")ModelFactoryImpl.createAttrElement(__getSchemaType(), this, " + iPos + ", typeof(" + propType + "), type); } \n"));
								}
							}
							else
							{
								if (prop.aggrs == null && ((IfaceOrCls)prop.ptype).annot != null && "EDMDefinedTypeEnum.SELECT".Equals(Sharpen.Extensions.Get(((IfaceOrCls)prop.ptype).annot.@params, Annot.BASEDON)))
								{
									if (implementCreateAttrs)
									{
										sb.Append(CheckNoWrite("  " + @override + accessMode + " " + propType + " " + prop.name + "_new(System.Type type) { return (" + propType + ")ModelFactoryImpl.createAttrElement(__getSchemaType(), this, " + iPos + ", typeof(" + propType + "), type); } \n"));
									}
								}
							}
						}
					}
					sb.Append("\n");
				}
			}
			// Inverts attrSlots into an array ordered by slot, with slot n at index n-1, so
			// __attributeNames lists stored attributes in slot order and its length sizes the
			// instance array.
			string[] attrNames = new string[attrSlots.Count];
			foreach (string name in attrSlots.Keys)
			{
				attrNames[Sharpen.Extensions.Get(attrSlots, name) - 1] = name;
			}
			sb.Append("  static private System.String[] __attributeNames = new String[]{ ");
			for (int i = 0; i < attrNames.Length; i++)
			{
				sb.Append(((i == 0) ? string.Empty : ", ") + "\"" + attrNames[i] + "\"");
			}
			sb.Append(" };\n");
			sb.Append("  static public System.String[] __getAttributeNames() { return __attributeNames; }\n");
			sb.Append("} \n\n");
		}
	}
}
