/*
 * Generates the "invalid" implementation, a model whose entity classes hold no data. The module
 * class creates instances through ModelFactoryImpl, returns no instances, gives null for lookups
 * by hash attribute, throws on delete and on transactions, and treats any key as the instance
 * itself. Each named type gets a class whose property getters return null. Its setters and
 * optional _new methods call the module's static NoWrite, which throws NoWriteException.
 */
using System.Collections.Generic;
using System.Text;
using Melvedex.Express.oo.model;
using Sharpen;

namespace Melvedex.Express.sourcegen.cs {
	public class SourceWriterImplAbstractInvalid : SourceWriterImplAbstract {
		/// <summary>
		/// Statement text calling the generated module's static NoWrite, spliced into every
		/// generated write body; for module Foo it is Foo_Impl.NoWrite();.
		/// </summary>
		private string NoWrite;

		public SourceWriterImplAbstractInvalid(Module module) : base(module) {
			implStr = "invalid";
			aggrInitCode = "() : base()";
			aggrCreateCode = "()";
			NoWrite = module.name + "_Impl.NoWrite();";
		}

		internal override void WriteModule(string folder) {
			StringBuilder sb = new StringBuilder();
			AddCommonImports(sb, module.name, implStr);
			sb.Append("namespace Melvedex.Express.schemas." + module.name + ".impl.invalid { \n\n");

			sb.Append("public class " + module.name + "_Impl : " + "Melvedex.Express.schemas." + module.name + "." + module.name + " { \n\n");

			sb.Append("  public Type __getSchemaType() { " + "return typeof(Melvedex.Express.schemas." + module.name + "." + module.name + "); " + "}\n");

			// The generated method throws when mfInvalid is null; otherwise it asks that factory
			// for a model instance of this schema and creates the requested type in it.
			sb.Append("  static public object __createInvalid(System.Type type) { " + "if (mfInvalid == null) throw new System.Exception(\"Dummy implemenation not loaded. Type = \" + type); " + "return mfInvalid.getModelInstance(typeof(Melvedex.Express.schemas." + module.name + "." + module.name + "), null).create(type); " + "}\n");

			sb.Append("  public static void NoWrite() { throw new NoWriteException(\"Write operation on invalid instance\"); } \n");

			sb.Append("  public " + module.name + "_Impl() { }\n");

			sb.Append("  override public object create(System.Type type, object[] attributeValues = null) { " + "return ModelFactoryImpl.create(__getSchemaType(), this, type, attributeValues); " + "}\n");

			sb.Append("  override public void delete(EntityType inst) { " + NoWrite + " }\n");

			sb.Append("  override public void deleteAll() { " + NoWrite + " }\n");

			sb.Append("  override public IEnumerable<T> selectInstances<T>(bool subTypes = true)" + " { " + "return new T[0]; " + "}" + "\n");

			sb.Append("  protected override Melvedex.Express.runtime.impl.CommonImportExport.CreateElementDelegate getCreateElementDelegate() " + "{ " + "return ModelFactoryImpl._create; " + "}\n");

			sb.Append("  protected override object selectInstancesByHashAttribute(System.Type type, string attrName, object value) { return null; }\n");

			sb.Append("  protected override ModelType.ITransaction getTransactionImpl() { " + "throw new System.Exception(\"No transactions for dummy model.\"); " + "}\n");

			// Keys and instances are the same object here, matching getEntityKey returning this in
			// the type classes.
			sb.Append("  public override EntityType findInstanceByKey(object key) { return (EntityType)key; }\n");

			WriteAggregatesCreateMethods(sb, aggrInitCode, false);

			sb.Append("} \n");
			sb.Append("} \n");

			String2File(new FilePath(folder, module.name + "_Impl.cs"), sb.ToString());
		}

		internal override void WriteNamedTypeContent(StringBuilder sb, IfaceOrCls nt) {
			// Abstract types get override on getEntityKey, getFacadeType and every property, so
			// these generated members override the ones they inherit.
			string @override = (nt.kind == IfaceOrCls.ABSTRACT) ? "override " : string.Empty;
			// options is matched as a comma-delimited list with commas on both sides, so _new
			// methods are generated only when it contains ",New,".
			bool implementCreateAttrs = options.Contains(",New,");
			sb.Append("public class " + nt.name + "_Impl " + " : " + FixGenTypeName(nt.name, false) + " { \n");
			sb.Append("  public Type __getSchemaType() { " + "return typeof(Melvedex.Express.schemas." + module.name + "." + module.name + "); " + "}\n");
			sb.Append("  static protected Type __facadeType = typeof(" + nt.name + "); \n");
			sb.Append("  public " + @override + " object getEntityKey() { " + "return this; }\n\n");
			sb.Append("  public " + @override + " Type getFacadeType() { " + "return __facadeType; " + "}\n\n");
			sb.Append("  public " + nt.name + "_Impl() { }\n\n");
			sb.Append("  static public " + nt.name + "_Impl __create(object none) { return new " + nt.name + "_Impl(); }\n\n");

			// add property accessors for the type and all its supertypes
			AList<IfaceOrCls> typehierarchy = new AList<IfaceOrCls>();
			{
				// Follows only the first entry of extend, so the chain is nt followed by its
				// ancestors along the first-supertype line.
				IfaceOrCls curType = nt;
				while (curType != null) {
					typehierarchy.Add(curType);
					curType = curType.extend == null || curType.extend.Length == 0 ? null : curType.extend[0];
				}
			}
			// Walking from the end emits the root type's properties first and nt's own properties
			// last.
			for (int i = typehierarchy.Count - 1; i >= 0; i--) {
				IfaceOrCls c = typehierarchy[i];
				for (int j = 0; c.props != null && j < c.props.Length; j++) {
					Prop p = c.props[j];

					string t = MakePropertyTypeName(p, options, Aggrs, true, false);

					// NoAccess properties become protected; PublicGet keeps a public getter but
					// makes the setter protected.
					string accessMode = p.access == PropAccessEnum.NoAccess ? "protected" : "public";
					string getMode = p.access == PropAccessEnum.PublicGet ? "protected " : string.Empty;

					// With DT type
					StringBuilder getValue = new StringBuilder(" return null; ");
					StringBuilder setValue = new StringBuilder(NoWrite);

					sb.Append("  " + @override + accessMode + " " + t + " " + p.name + " { get { " + getValue.ToString() + " } " + getMode + "set { " + setValue.ToString() + " } } \n");

					// Derived and inverse attributes, and properties whose type is not an
					// IfaceOrCls, get no _new method.
					if (!(p.annot.@params.ContainsKey(Annot.ISDERIVEDBY) || p.annot.@params.ContainsKey(Annot.ISINVERSEFOR)) && (p.ptype is IfaceOrCls)) {
						// Aggregates, marked either by p.aggrs or by a type based on AGGREGATE,
						// get a parameterless _new, while entity types (whose annotation has no
						// BASEDON) and SELECT types get _new(System.Type). Types without an
						// annotation fall through all three branches.
						if ((p.aggrs != null) || ((((IfaceOrCls) p.ptype).annot != null) && "EDMDefinedTypeEnum.AGGREGATE".Equals(((IfaceOrCls) p.ptype).annot.@params.Get(Annot.BASEDON)))) {
							if (implementCreateAttrs) {
								sb.Append("  " + @override + accessMode + " " + t + " " + p.name + "_new()" + " { " + NoWrite + " return null; } \n");
							}
						} else if ((p.aggrs == null) && (((IfaceOrCls) p.ptype).annot != null) && !((IfaceOrCls) p.ptype).annot.@params.ContainsKey(Annot.BASEDON)) {
							if (implementCreateAttrs) {
								sb.Append("  " + @override + accessMode + " " + t + " " + p.name + "_new(System.Type type)" + " { " + NoWrite + " return null; } \n");
							}
						} else if ((p.aggrs == null) && (((IfaceOrCls) p.ptype).annot != null) && "EDMDefinedTypeEnum.SELECT".Equals(((IfaceOrCls) p.ptype).annot.@params.Get(Annot.BASEDON))) {
							if (implementCreateAttrs) {
								sb.Append("  " + @override + accessMode + " " + t + " " + p.name + "_new(System.Type type)" + " { " + NoWrite + " return null; } \n");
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
