/*
 * Generates the localedm implementation, in which every module and entity object is identified by
 * a long id and all data access goes to ModelFactoryImpl with the schema type and this object. The
 * module class forwards create, delete, selection, options, validation, key lookup, transactions,
 * and XML and STEP import and export. Each named type gets a class whose properties read and write
 * attributes through ModelFactoryImpl by schema attribute name. Before properties are emitted, a
 * pass over the inheritance chain finds attributes with a derived redeclaration. Their setters,
 * like those of derived and inverse attributes, are made to throw NoWriteException through the
 * NoWrite field and CheckNoWrite.
 */
using System.Collections.Generic;
using System.Text;
using Melvedex.Express.oo.model;
using Sharpen;

namespace Melvedex.Express.sourcegen.cs {
	public class SourceWriterImplAbstractLocalEDM : SourceWriterImplAbstract {
		/// <summary>
		/// Holds null, or the throwing statement for the property currently being generated; it is
		/// set per property in WriteNamedTypeContent and read by CheckNoWrite.
		/// </summary>
		private string NoWrite;

		public SourceWriterImplAbstractLocalEDM(Module module) : base(module) {
			implStr = "localedm";
			// Aggregate implementations take the id: the collection classes get the constructor
			// (long id) : base(id), and each __createAggr method casts its object id argument to
			// long.
			aggrInitCode = "(long id) : base(id)";
			aggrCreateCode = "((long)id)";
		}

		internal override void WriteModule(string folder) {
			StringBuilder sb = new StringBuilder();
			AddCommonImports(sb, module.name, implStr);
			sb.Append("namespace Melvedex.Express.schemas." + module.name + ".impl." + implStr + " { \n\n");

			sb.Append("public class " + module.name + "_Impl : " + "Melvedex.Express.schemas." + module.name + "." + module.name + ", " + "LocalEDMModel" + " { \n\n");
			sb.Append("  protected long __id;\n");
			sb.Append("  public long __getId() { return __id; }\n");
			sb.Append("  public object __option { get; set; }\n");

			sb.Append("  public Type __getSchemaType() { " + "return typeof(Melvedex.Express.schemas." + module.name + "." + module.name + "); " + "}\n");

			// As in the invalid module, creation of invalid instances goes through mfInvalid and
			// throws when it is not loaded.
			sb.Append("  static public object __createInvalid(System.Type type) { " + "if (mfInvalid == null) throw new System.Exception(\"Dummy implemenation not loaded. Type = \" + type); " + "return mfInvalid.getModelInstance(typeof(Melvedex.Express.schemas." + module.name + "." + module.name + "), null).create(type); " + "}\n");

			sb.Append("  public " + module.name + "_Impl(long id) { __id = id; }\n");

			// Entity types are created by ModelFactoryImpl with the attribute values; any other
			// type goes to base.create with the type alone.
			sb.Append("  override public object create(System.Type type, object[] attributeValues = null) { " + "if (typeof(EntityType).IsAssignableFrom(type)) return ModelFactoryImpl.create(__getSchemaType(), this, null, type, attributeValues); " + "else return base.create(type); }\n");

			sb.Append("  override public void delete(EntityType inst)" + " { " + "ModelFactoryImpl.delete((LocalEDMObject)inst); " + "}" + "\n");

			sb.Append("  override public void deleteAll()" + " { " + "ModelFactoryImpl.deleteAll(__getSchemaType(), this); " + "}" + "\n");

			sb.Append("  override public IEnumerable<T> selectInstances<T>(bool subTypes = true)" + " { " + "return ModelFactoryImpl.selectInstances<T>(__getSchemaType(), this, subTypes); " + "}" + "\n");

			sb.Append("  protected override Melvedex.Express.runtime.impl.CommonImportExport.CreateElementDelegate getCreateElementDelegate() " + "{ " + "return ModelFactoryImpl._create; " + "}\n");

			sb.Append("  public override void setOption(System.String name, object value) { " + "ModelFactoryImpl.setOption(__getSchemaType(), this, name, value); " + "}\n");

			sb.Append("  public override object getOption(System.String name) { " + "return ModelFactoryImpl.getOption(__getSchemaType(), this, name); " + "}\n\n");

			sb.Append("  public override ValidationResult Validate(EntityType singleInstance, bool detailedResult) { " + "return ModelFactoryImpl.validate(__getSchemaType(), this, detailedResult, singleInstance); " + "}\n");

			sb.Append("  public override ValidationResult Validate(bool detailedResult) { " + "return ModelFactoryImpl.validate(__getSchemaType(), this, detailedResult, null); " + "}\n");

			sb.Append("  protected override object selectInstancesByHashAttribute(System.Type type, string attrName, object value) { return ModelFactoryImpl.selectInstancesByHashAttribute(__getSchemaType(), this, type, attrName, value); }\n");

			sb.Append("  protected override ModelType.ITransaction getTransactionImpl() { " + "return ModelFactoryImpl._ITransactionImpl; " + "}\n");

			sb.Append("  public override EntityType findInstanceByKey(object key) { " + "return (EntityType)ModelFactoryImpl.findInstanceByKey(__getSchemaType(), this, key); " + "}\n");

			sb.Append("  public override int ImportXML(string fileName, bool zipped, bool rawCompressed) { " + "return ModelFactoryImpl.ImportXML(__getSchemaType(), this, fileName, zipped, rawCompressed); " + "}\n");

			sb.Append("  public override void ExportXML(string fileName, bool zipped, bool rawCompressed) { " + "ModelFactoryImpl.ExportXML(__getSchemaType(), this, fileName, zipped, rawCompressed); " + "}\n");

			sb.Append("  public override int ImportSTEP(string fileName, bool zipped, bool rawCompressed) { " + "return ModelFactoryImpl.ImportSTEP(__getSchemaType(), this, fileName, zipped, rawCompressed); " + "}\n");

			sb.Append("  public override void ExportSTEP(string fileName, bool zipped, bool rawCompressed) { " + "ModelFactoryImpl.ExportSTEP(__getSchemaType(), this, fileName, zipped, rawCompressed); " + "}\n");

			WriteAggregatesCreateMethods(sb, aggrInitCode, false);

			sb.Append("} \n");
			sb.Append("} \n");

			String2File(new FilePath(folder, module.name + "_Impl.cs"), sb.ToString());
		}

		/// <summary>
		/// When NoWrite is set, this keeps the code up to and including the first '{', then inserts
		/// NoWrite, then keeps the rest from the first '}'; code without any '{' is replaced by
		/// NoWrite entirely. So the setter statement becomes only the throw, and "  T X_new() {
		/// return ...; } " becomes "  T X_new() {" + NoWrite + "} ". The body must hold no '}'
		/// before its closing one.
		/// </summary>
		private string CheckNoWrite(string code) {
			if (NoWrite != null) {
				return code.IndexOf('{') == -1 ? NoWrite : Sharpen.Runtime.Substring(code, 0, code.IndexOf('{') + 1) + NoWrite + Sharpen.Runtime.Substring(code, code.IndexOf('}'));
			}
			return code;
		}

		internal override void WriteNamedTypeContent(StringBuilder sb, IfaceOrCls nt) {
			string @override = (nt.kind == IfaceOrCls.ABSTRACT) ? "override " : string.Empty;
			bool implementCreateAttrs = options.Contains(",New,");
			sb.Append("public class " + nt.name + "_Impl " + " : " + FixGenTypeName(nt.name, false) + ", " + "LocalEDMObject { \n");

			sb.Append("  protected long __id;\n");
			sb.Append("  public long __getId() { return __id; }\n");

			sb.Append("  public Type __getSchemaType() { " + "return typeof(Melvedex.Express.schemas." + module.name + "." + module.name + "); " + "}\n");

			sb.Append("  static protected Type __facadeType = typeof(" + nt.name + "); \n");
			// The entity key is the numeric id, boxed.
			sb.Append("  public " + @override + " object getEntityKey() { " + "return (object)__id; }\n\n");
			sb.Append("  public " + @override + " Type getFacadeType() { " + "return __facadeType; " + "}\n\n");
			sb.Append("  public " + nt.name + "_Impl(long id) { __id = id; }\n\n");
			sb.Append("  static public " + nt.name + "_Impl __create(object id) { return new " + nt.name + "_Impl((long)id); }\n\n");

			// Only entity types, whose annotation has no BASEDON, get identity by id. Equals
			// compares ids with any LocalEDMObject entity, and GetHashCode XORs the low and high
			// 32 bits, e.g. id 0x100000002 hashes to 2 ^ 1 = 3.
			if (nt.annot != null && (!nt.annot.@params.ContainsKey(Annot.BASEDON))) {
				sb.Append("  public override bool Equals(System.Object obj) { return (obj != null) && (obj is EntityType) && (obj is LocalEDMObject) && (__id == ((LocalEDMObject)obj).__getId()); }\n");
				sb.Append("  public override int GetHashCode() { return (int)(__id & 0xffffffffL) ^ (int)((__id >> 32) & 0xffffffffL); }\n");
				sb.Append("\n");
			}

			// add property accessors for the type and all its supertypes
			Dictionary<string, bool> typeDeclares = new Dictionary<string, bool>();
			Dictionary<string, Prop> typeOverrides = new Dictionary<string, Prop>();
			AList<IfaceOrCls> typehierarchy = new AList<IfaceOrCls>();
			{
				IfaceOrCls curType = nt;
				while (curType != null) {
					typehierarchy.Add(curType);
					curType = curType.extend == null || curType.extend.Length == 0 ? null : curType.extend[0];
				}
			}
			for (int i = typehierarchy.Count - 1; i >= 0; i--) {
				IfaceOrCls c = typehierarchy[i];
				for (int j = 0; c.props != null && j < c.props.Length; j++) {
					Prop p = c.props[j];
					if (typeDeclares.ContainsKey(p.annot.name) || p.annot.@params.ContainsKey(Annot.ISREDECLARATIONOF)) {
						typeOverrides.Put(p.annot.name, p);
						if (!typeDeclares.ContainsKey(p.annot.name) || p.annot.@params.ContainsKey(Annot.ISDERIVEDBY)) {
							typeDeclares.Put(p.annot.name, p.annot.@params.ContainsKey(Annot.ISDERIVEDBY));
						}
					}
				}
			}
			for (int i = typehierarchy.Count - 1; i >= 0; i--) {
				IfaceOrCls c = typehierarchy[i];
				for (int j = 0; c.props != null && j < c.props.Length; j++) {
					Prop p = c.props[j];
					string t = MakePropertyTypeName(p, options, Aggrs, true, false);

					string accessMode = p.access == PropAccessEnum.NoAccess ? "protected" : "public";
					string getMode = p.access == PropAccessEnum.PublicGet ? "protected " : string.Empty;

					// With DT type
					string getValue = " return (" + t + ")ModelFactoryImpl.getAttrValue(__getSchemaType(), this, \"" + p.annot.name + "\", typeof(" + t + ")); ";

					// Reset for each property so one property's read-only decision does not carry
					// into the next, including the _new methods that also pass through
					// CheckNoWrite.
					NoWrite = null;

					// Class redeclared or derived attribute.
					if ((typeDeclares.ContainsKey(p.annot.name) && typeDeclares.Get(p.annot.name)) || (p.annot.@params.ContainsKey(Annot.ISDERIVEDBY) || p.annot.@params.ContainsKey(Annot.ISINVERSEFOR))) {
						NoWrite = " throw new NoWriteException(\"Not allowed to write into redeclared or derived field.\"); ";
					}

					// The setter statement contains no '{', so CheckNoWrite turns it into just the
					// throw when NoWrite is set.
					string setValue = CheckNoWrite(" ModelFactoryImpl.setAttrValue(__getSchemaType(), this, \"" + p.annot.name + "\", (Object)value, typeof(" + t + ")); ");

					sb.Append("  " + @override + accessMode + " " + t + " " + p.name + " { get { " + getValue + " } " + getMode + "set { " + setValue + " } } \n");

					// Only non-derived, non-inverse attributes reach here, so in these branches
					// NoWrite is set only when typeDeclares marks the name true.
					if (!(p.annot.@params.ContainsKey(Annot.ISDERIVEDBY) || p.annot.@params.ContainsKey(Annot.ISINVERSEFOR)) && (p.ptype is IfaceOrCls)) {
						// Aggregates get a parameterless _new backed by createAttrAggr, while
						// entity types without BASEDON and SELECT types get _new(System.Type)
						// backed by createAttrElement.
						if ((p.aggrs != null) || ((((IfaceOrCls) p.ptype).annot != null) && "EDMDefinedTypeEnum.AGGREGATE".Equals(((IfaceOrCls) p.ptype).annot.@params.Get(Annot.BASEDON)))) {
							if (implementCreateAttrs) {
								sb.Append(CheckNoWrite("  " + @override + accessMode + " " + t + " " + p.name + "_new()" + " { " + "return (" + t + ")ModelFactoryImpl.createAttrAggr(__getSchemaType(), this, \"" + p.annot.name + "\", typeof(" + t + "), null); } \n"));
							}
						} else if ((p.aggrs == null) && (((IfaceOrCls) p.ptype).annot != null) && !((IfaceOrCls) p.ptype).annot.@params.ContainsKey(Annot.BASEDON)) {
							if (implementCreateAttrs) {
								sb.Append(CheckNoWrite("  " + @override + accessMode + " " + t + " " + p.name + "_new(System.Type type)" + " { " + "return (" + t + ")ModelFactoryImpl.createAttrElement(__getSchemaType(), this, \"" + p.annot.name + "\", typeof(" + t + "), type); } \n"));
							}
						} else if ((p.aggrs == null) && ((((IfaceOrCls) p.ptype).annot != null) && "EDMDefinedTypeEnum.SELECT".Equals(((IfaceOrCls) p.ptype).annot.@params.Get(Annot.BASEDON)))) {
							if (implementCreateAttrs) {
								sb.Append(CheckNoWrite("  " + @override + accessMode + " " + t + " " + p.name + "_new(System.Type type)" + " { " + "return (" + t + ")ModelFactoryImpl.createAttrElement(__getSchemaType(), this, \"" + p.annot.name + "\", typeof(" + t + "), type); } \n"));
							}
						}
					}


					sb.Append("\n");
				}
			}

			sb.Append("} \n\n");
		}
	}
}
