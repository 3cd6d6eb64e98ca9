using System;
using System.Text;
using Melvedex.Express.oo.model;
namespace Melvedex.Express.sourcegen.cs
{
	/// <summary>
	/// Generates C# implementation classes that keep every attribute value in one object array per
	/// instance and route reads and writes through ModelFactoryImpl.
	/// </summary>
	public class SourceWriterImplAbstractNoEDM : SourceWriterImplAbstract
	{
		/// <summary>
		/// Maps an entity name to the attribute names that get hashed lookup, built once from
		/// GetHashAttributes on first use.
		/// </summary>
		protected internal System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> hashedAttributes;
		/// <summary>
		/// Replacement body for setters and _new methods; null means writes are allowed. It is
		/// reset for every property before CheckNoWrite is used.
		/// </summary>
		private string NoWrite;
		public SourceWriterImplAbstractNoEDM(Module module) : base(module)
		{
			this.implStr = "noedm";
			this.aggrInitCode = "(object data) : base(data)";
			this.aggrCreateCode = "(id)";
		}
		internal override void WriteModule(string folder)
		{
			StringBuilder stringBuilder = new StringBuilder();
			SourceWriterImplAbstract.AddCommonImports(stringBuilder, this.module.name, this.implStr);
			stringBuilder.Append("namespace Melvedex.Express.schemas." + this.module.name + ".impl." + this.implStr + " { \n\n");
			stringBuilder.Append("public class " + this.module.name + "_Impl : Melvedex.Express.schemas." + this.module.name + "." + this.module.name + ", NoEDMModel { \n\n");
			stringBuilder.Append("  protected object __data;\n");
			stringBuilder.Append("  public object __getData() { return __data; }\n");
			stringBuilder.Append("  public Type __getSchemaType() { return typeof(Melvedex.Express.schemas." + this.module.name + "." + this.module.name + "); }\n");
			stringBuilder.Append("  static public object __createInvalid(System.Type type) { if (mfInvalid == null) throw new System.Exception(\"Dummy implemenation not loaded. Type = \" + type); return mfInvalid.getModelInstance(typeof(Melvedex.Express.schemas." + this.module.name + "." + this.module.name + "), null).create(type); }\n");
			stringBuilder.Append("  public " + this.module.name + "_Impl(object data) { __data = data; }\n");
			stringBuilder.Append("  override public object create(System.Type type, object[] attributeValues = null) { if (typeof(EntityType).IsAssignableFrom(type)) return ModelFactoryImpl.create(__getSchemaType(), this, null, type, attributeValues); else return base.create(type); }\n");
			stringBuilder.Append("  override public void delete(EntityType inst) { ModelFactoryImpl.delete(((NoEDMObject)inst)); }\n");
			stringBuilder.Append("  override public void deleteAll() { ModelFactoryImpl.deleteAll(__getSchemaType(), this); }\n");
			stringBuilder.Append("  override public IEnumerable<T> selectInstances<T>(bool subTypes = true) { return ModelFactoryImpl.selectInstances<T>(__getSchemaType(), this, subTypes); }\n");
			stringBuilder.Append("  protected override Melvedex.Express.runtime.impl.CommonImportExport.CreateElementDelegate getCreateElementDelegate() { return ModelFactoryImpl._create; }\n");
			stringBuilder.Append("  public override void setOption(System.String name, object value) { ModelFactoryImpl.setOption(this, name, value); }\n");
			stringBuilder.Append("  public override object getOption(System.String name) { return ModelFactoryImpl.getOption(this, name); }\n");
			stringBuilder.Append("  protected override object selectInstancesByHashAttribute(System.Type type, string attrName, object value) { return ModelFactoryImpl.selectInstancesByHashAttribute(__getSchemaType(), this, type, attrName, value); }\n");
			stringBuilder.Append("  protected override ModelType.ITransaction getTransactionImpl() { return ModelFactoryImpl._ITransactionImpl; }\n");
			stringBuilder.Append("  protected override bool allowsConcurrency() { return true; }\n");
			stringBuilder.Append("  public override EntityType findInstanceByKey(object key) { return (EntityType)key; }\n");
			this.WriteAggregatesCreateMethods(stringBuilder, this.aggrInitCode, false);
			stringBuilder.Append("} \n");
			stringBuilder.Append("} \n");
			this.String2File(new Sharpen.FilePath(folder, this.module.name + "_Impl.cs"), stringBuilder.ToString());
		}
		/// <summary>
		/// Keeps everything up to and including the first '{' and from the first '}' on, swapping
		/// the body for NoWrite. Code without braces is replaced whole.
		/// </summary>
		private string CheckNoWrite(string code)
		{
			if (this.NoWrite != null)
			{
				if (code.IndexOf('{') != -1)
				{
					return Sharpen.Runtime.Substring(code, 0, code.IndexOf('{') + 1) + this.NoWrite + Sharpen.Runtime.Substring(code, code.IndexOf('}'));
				}
				return this.NoWrite;
			}
			else
			{
				return code;
			}
		}
		internal override void WriteNamedTypeContent(StringBuilder sb, IfaceOrCls nt)
		{
			// Entries look like "Entity.attr". An entry without a dot makes IndexOf return -1, so
			// Substring(0, -1) fails.
			if (this.hashedAttributes == null)
			{
				this.hashedAttributes = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>();
				string hashAttributes = this.GetHashAttributes();
				string[] array = (hashAttributes == null) ? new string[0] : Sharpen.Extensions.Split(hashAttributes, ",");
				for (int i = 0; i < array.Length; i++)
				{
					string key = Sharpen.Runtime.Substring(array[i], 0, array[i].IndexOf('.'));
					string item = Sharpen.Runtime.Substring(array[i], array[i].IndexOf('.') + 1);
					System.Collections.Generic.HashSet<string> hashSet = Sharpen.Extensions.Get(this.hashedAttributes, key);
					if (hashSet == null)
					{
						Sharpen.Extensions.Put(this.hashedAttributes, key, hashSet = new System.Collections.Generic.HashSet<string>());
					}
					hashSet.Add(item);
				}
			}
			// Kind 3 types get "override" on members that the generated base already declares.
			string text = (nt.kind == 3) ? "override " : string.Empty;
			bool flag = this.options.Contains(",New,");
			sb.Append("public class " + nt.name + "_Impl " + ((nt.kind == 3) ? " : " : " : ") + SourceWriter.FixGenTypeName(nt.name, false) + ", NoEDMObject/*, NoEDMObjectTEMP*/ { \n");
			sb.Append("  protected object __data;\n");
			sb.Append("  public object __getData() { return __data; }\n");
			sb.Append("  public Type __getSchemaType() { return typeof(Melvedex.Express.schemas." + this.module.name + "." + this.module.name + "); }\n");
			sb.Append("  static protected Type __facadeType = typeof(" + nt.name + "); \n");
			sb.Append("  public " + text + " object getEntityKey() { return this; }\n\n");
			sb.Append("  public " + text + " Type getFacadeType() { return __facadeType; }\n\n");
			// Slot 0 holds the model, so attribute slots start at 1; that is why the array has one
			// more element than __attributeNames.
			sb.Append("  public " + nt.name + "_Impl(object model) { object[] o = new object[__attributeNames.Length + 1]; o[0] = model; __data = o; }\n\n");
			sb.Append("  static public " + nt.name + "_Impl __create(object model) { return new " + nt.name + "_Impl(model); }\n\n");
			if (nt.annot != null && !nt.annot.@params.ContainsKey(Annot.BASEDON))
			{
				sb.Append(" // public override bool Equals(System.Object obj) { return (obj != null) && (obj is EntityType) && (obj is NoEDMObject) && __data.Equals(((NoEDMObject)obj).__getData()); }\n");
				sb.Append(" // public override int GetHashCode() { return __data.GetHashCode(); }\n\n");
			}
			// Next free attribute slot, starting at 1 because slot 0 is the model.
			int num = 1;
			System.Collections.Generic.HashSet<string> hashSet2 = new System.Collections.Generic.HashSet<string>();
			// Attribute name to slot index. Derived attributes get no slot.
			System.Collections.Generic.Dictionary<string, int> dictionary = new System.Collections.Generic.Dictionary<string, int>();
			// Attribute name to whether its final redeclaration is derived. A later derived
			// redeclaration overrides an earlier stored one.
			System.Collections.Generic.Dictionary<string, bool> dictionary2 = new System.Collections.Generic.Dictionary<string, bool>();
			System.Collections.Generic.Dictionary<string, Prop> dictionary3 = new System.Collections.Generic.Dictionary<string, Prop>();
			Sharpen.AList<IfaceOrCls> arrayList = new Sharpen.AList<IfaceOrCls>();
			// Follows only the first supertype, so slots come from single inheritance along
			// extend[0].
			for (IfaceOrCls ifaceOrCls = nt; ifaceOrCls != null; ifaceOrCls = ((ifaceOrCls.extend == null || ifaceOrCls.extend.Length == 0) ? null : ifaceOrCls.extend[0]))
			{
				arrayList.Add(ifaceOrCls);
			}
			// Walks from the root supertype down, so inherited attributes keep the same low slots
			// in every subtype. For example, a root with A,B and a child adding C gives A=1, B=2,
			// C=3.
			for (int j = arrayList.Count - 1; j >= 0; j--)
			{
				IfaceOrCls ifaceOrCls;
				ifaceOrCls = arrayList[j];
				for (int k = 0; ifaceOrCls.props != null && k < ifaceOrCls.props.Length; k++)
				{
					Prop prop = ifaceOrCls.props[k];
					if (Sharpen.Extensions.Get(this.hashedAttributes, ifaceOrCls.annot.name) != null && Sharpen.Extensions.Get(this.hashedAttributes, ifaceOrCls.annot.name).Contains(prop.annot.name))
					{
						hashSet2.Add(prop.annot.name);
					}
					// A redeclaration reuses the inherited slot. It gets a new slot only if the
					// attribute is still stored and has none yet.
					if (dictionary2.ContainsKey(prop.annot.name) || prop.annot.@params.ContainsKey(Annot.ISREDECLARATIONOF))
					{
						Sharpen.Extensions.Put(dictionary3, prop.annot.name, prop);
						if (!dictionary2.ContainsKey(prop.annot.name) || prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY))
						{
							Sharpen.Extensions.Put(dictionary2, prop.annot.name, prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY));
						}
						if (!Sharpen.Extensions.Get(dictionary2, prop.annot.name) && !dictionary.ContainsKey(prop.annot.name))
						{
							Sharpen.Extensions.Put(dictionary, prop.annot.name, num);
							num++;
						}
					}
					else
					{
						if (!prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY))
						{
							if (!dictionary.ContainsKey(prop.annot.name))
							{
								Sharpen.Extensions.Put(dictionary, prop.annot.name, num);
								num++;
							}
							else
							{
								// The same stored name appearing twice without a redeclaration
								// marker cannot share a slot, so generation stops.
								throw new System.Exception("Duplicated prop def: " + prop.annot.name);
							}
						}
					}
				}
			}
			for (int j = arrayList.Count - 1; j >= 0; j--)
			{
				IfaceOrCls ifaceOrCls;
				ifaceOrCls = arrayList[j];
				for (int l = 0; ifaceOrCls.props != null && l < ifaceOrCls.props.Length; l++)
				{
					Prop prop = ifaceOrCls.props[l];
					string text2 = SourceWriter.MakePropertyTypeName(prop, this.options, this.Aggrs, true, false);
					// This Get assumes a slot exists. Derived attributes have none, but their
					// getter and setter do not use the slot.
					int iPos = Sharpen.Extensions.Get(dictionary, prop.annot.name);
					string text3 = (prop.access == PropAccessEnum.NoAccess) ? "protected" : "public";
					string text4 = (prop.access == PropAccessEnum.PublicGet) ? "protected " : string.Empty;
					StringBuilder stringBuilder = new StringBuilder(" return (" + text2 + ")ModelFactoryImpl.getAttrValue(__getSchemaType(), this, " + iPos + ", typeof(" + text2 + ")); ");
					if (prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY) || (dictionary2.ContainsKey(prop.annot.name) && Sharpen.Extensions.Get(dictionary2, prop.annot.name)))
					{
						stringBuilder = new StringBuilder(" return (" + text2 + ")ModelFactoryImpl.getAttrValueDerived(__getSchemaType(), this, \"" + prop.annot.name + "\", typeof(" + text2 + ")); ");
					}
					this.NoWrite = null;
					// Derived, inverse and derived-redeclared attributes get a setter that throws
					// NoWriteException.
					if ((dictionary2.ContainsKey(prop.annot.name) && Sharpen.Extensions.Get(dictionary2, prop.annot.name)) || (prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY) || prop.annot.@params.ContainsKey(Annot.ISINVERSEFOR)))
					{
						this.NoWrite = " throw new NoWriteException(\"Not allowed to write into redeclared or derived field.\"); ";
					}
					// The extra true argument tells setAttrValue to keep the hash index for this
					// attribute up to date.
					string str = hashSet2.Contains(prop.annot.name) ? ", true" : string.Empty;
					StringBuilder stringBuilder2 = new StringBuilder(this.CheckNoWrite(" ModelFactoryImpl.setAttrValue(__getSchemaType(), this, " + iPos + ", (Object)value, typeof(" + text2 + ")" + str + "); "));
					sb.Append(string.Concat(new string[]
					{
						"  ",
						text,
						text3,
						" ",
						text2,
						" ",
						prop.name,
						" { get { ",
						stringBuilder.ToString(),
						" } ",
						text4,
						"set { ",
						stringBuilder2.ToString(),
						" } } \n"
					}));
					if (!prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY) && !prop.annot.@params.ContainsKey(Annot.ISINVERSEFOR) && prop.ptype is IfaceOrCls)
					{
						// Aggregate-typed attributes get a parameterless _new, while entity- and
						// select-typed ones take the element type.
						if (prop.aggrs != null || (((IfaceOrCls)prop.ptype).annot != null && "EDMDefinedTypeEnum.AGGREGATE".Equals(Sharpen.Extensions.Get(((IfaceOrCls)prop.ptype).annot.@params, Annot.BASEDON))))
						{
							if (flag)
							{
								sb.Append(this.CheckNoWrite(string.Concat(new string[]
								{
									"  ",
									text,
									text3,
									" ",
									text2,
									" ",
									prop.name,
									"_new() { return (",
									text2,
									")ModelFactoryImpl.createAttrAggr(__getSchemaType(), this, ",
									iPos.ToString(),
									", typeof(",
									text2,
									"), null); } \n"
								})));
							}
						}
						else
						{
							if (prop.aggrs == null && ((IfaceOrCls)prop.ptype).annot != null && !((IfaceOrCls)prop.ptype).annot.@params.ContainsKey(Annot.BASEDON))
							{
								if (flag)
								{
									sb.Append(this.CheckNoWrite(string.Concat(new string[]
									{
										"  ",
										text,
										text3,
										" ",
										text2,
										" ",
										prop.name,
										"_new(System.Type type) { return (",
										text2,
										")ModelFactoryImpl.createAttrElement(__getSchemaType(), this, ",
										iPos.ToString(),
										", typeof(",
										text2,
										"), type); } \n"
									})));
								}
							}
							else
							{
								if (prop.aggrs == null && ((IfaceOrCls)prop.ptype).annot != null && "EDMDefinedTypeEnum.SELECT".Equals(Sharpen.Extensions.Get(((IfaceOrCls)prop.ptype).annot.@params, Annot.BASEDON)))
								{
									if (flag)
									{
										sb.Append(this.CheckNoWrite(string.Concat(new string[]
										{
											"  ",
											text,
											text3,
											" ",
											text2,
											" ",
											prop.name,
											"_new(System.Type type) { return (",
											text2,
											")ModelFactoryImpl.createAttrElement(__getSchemaType(), this, ",
											iPos.ToString(),
											", typeof(",
											text2,
											"), type); } \n"
										})));
									}
								}
							}
						}
					}
					sb.Append("\n");
				}
			}
			// Inverts the slot map so that index slot-1 holds the name, matching the array layout
			// after slot 0.
			string[] array2 = new string[dictionary.Count];
			foreach (string text5 in dictionary.Keys)
			{
				array2[Sharpen.Extensions.Get(dictionary, text5) - 1] = text5;
			}
			sb.Append("  static private System.String[] __attributeNames = new String[]{ ");
			for (int i = 0; i < array2.Length; i++)
			{
				sb.Append(((i == 0) ? string.Empty : ", ") + "\"" + array2[i] + "\"");
			}
			sb.Append(" };\n");
			sb.Append("  static public System.String[] __getAttributeNames() { return __attributeNames; }\n");
			sb.Append("} \n\n");
		}
	}
}
