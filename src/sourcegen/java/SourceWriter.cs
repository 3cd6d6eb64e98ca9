/*
 * Generates Java source for a module. MakeSources first writes the abstract schema class
 * <module>.java, then one .java file for each interface or class type that is not a ClsPredef.
 * Each type file gets a package line and the shared imports, followed by the type header with
 * annotations, constructors that forward to super, and get and set declarations for each property.
 * The schema class and the optional creator methods depend on the hash-attribute setting and
 * options held by the base writer.
 */
using System;
using System.Text;
using Melvedex.Express.oo.model;
namespace Melvedex.Express.sourcegen.java
{
	public class SourceWriter : Melvedex.Express.sourcegen.SourceWriter
	{
		public SourceWriter(Module module) : base(module)
		{
		}
		/// <summary>
		/// Import block shared by the schema file and every type file.
		/// </summary>
		public static void AddCommonImports(StringBuilder sb)
		{
			sb.Append("import java.util.*; \n");
			sb.Append("import Melvedex.Express.runtime.basetypes.*; \n");
			sb.Append("import Melvedex.Express.runtime.impl.*; \n");
			sb.Append("import Melvedex.Express.runtime.attributes.*; \n\n");
		}
		protected internal virtual void WriteModule(string folder)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("package Melvedex.Express.schemas." + module.name + "; \n\n");
			SourceWriter.AddCommonImports(sb);
			string hashAttributes = GetHashAttributes();
			sb.Append("  @EDMSchema(name=\"" + module.name + "\"" + ((hashAttributes == null) ? string.Empty : (",hashAttributes=\"" + hashAttributes + "\"")) + ")\n");
			sb.Append("  public abstract class " + module.name + " extends ModelType { \n\n");
			string[] typeAttrs = (hashAttributes == null) ? new string[0] : Sharpen.Extensions.Split(hashAttributes, ",");
			// Emits one lookup method per Type.attr entry, split at the first '.': "Wall.Tag"
			// emits selectWallByTag(Object value), which casts the result of
			// selectInstancesByHashAttribute(Wall.class, "Tag", value) to Wall.
			for (int i = 0; i < typeAttrs.Length; i++)
			{
				string typeName = Sharpen.Runtime.Substring(typeAttrs[i], 0, typeAttrs[i].IndexOf('.'));
				string attrName = Sharpen.Runtime.Substring(typeAttrs[i], typeAttrs[i].IndexOf('.') + 1);
				sb.Append("    public " + typeName + " select" + typeName + "By" + attrName + "(Object value) { return (" + typeName + ")selectInstancesByHashAttribute(" + typeName + ".class, \"" + attrName + "\", value); } \n");
			}
			sb.Append("  } \n");
			String2File(new Sharpen.FilePath(folder, module.name + ".java"), sb.ToString());
		}
		protected internal virtual void WriteNamedType(Sharpen.FilePath _file, IfaceOrCls nt)
		{
			// Predefined types get no file of their own.
			if (nt is ClsPredef)
			{
				return;
			}
			StringBuilder sb = new StringBuilder();
			sb.Append("package Melvedex.Express.schemas." + module.name + "; \n\n");
			SourceWriter.AddCommonImports(sb);
			WriteNamedTypeContent(sb, nt);
			String2File(_file, sb.ToString());
		}
		protected internal virtual void WriteAnnot(StringBuilder sb, Annot annot)
		{
			sb.Append("@" + annot.type + "(name=\"" + annot.name + "\"");
			if (annot.@params != null)
			{
				foreach (string key in annot.@params.Keys)
				{
					sb.Append("," + key + "=" + Sharpen.Extensions.Get(annot.@params, key));
				}
			}
			sb.Append(") \n");
		}
		protected internal virtual void WriteNamedTypeContent(StringBuilder sb, IfaceOrCls nt)
		{
			bool supportCreateModelMethods = options.Contains(",New,");
			bool isNamedTypeEnum = nt is ClsPredefEnum;
			if (nt.annot != null)
			{
				WriteAnnot(sb, nt.annot);
			}
			// A ClsPredefEnum becomes an enum whatever its kind; otherwise CLASS and ABSTRACT map
			// to class and abstract class, and any other kind becomes interface.
			sb.Append("public " + (isNamedTypeEnum ? "enum" : ((nt.kind == IfaceOrCls.CLASS) ? "class" : ((nt.kind == IfaceOrCls.ABSTRACT) ? "abstract class" : "interface"))) + " " + nt.name);
			if (nt.kind != IfaceOrCls.IFACE)
			{
				if (nt.extend != null && nt.extend.Length > 0)
				{
					for (int i = 0; i < nt.extend.Length; i++)
					{
						sb.Append(((i == 0) ? " extends " : ",") + SourceWriter.FixGenTypeName(nt.extend[i].name, true));
					}
				}
				if (nt.impl != null && nt.impl.Length > 0)
				{
					for (int i = 0; i < nt.impl.Length; i++)
					{
						sb.Append(((i == 0) ? " implements " : ",") + SourceWriter.FixGenTypeName(nt.impl[i].name, true));
					}
				}
			}
			else
			{
				// Java interfaces cannot implement, so impl entries are added to the extends list,
				// and extends is written before the first impl entry only when there is no extend;
				// for example, extend [A] with impl [B] gives " extends A,B".
				if (nt.extend != null && nt.extend.Length > 0)
				{
					for (int i = 0; i < nt.extend.Length; i++)
					{
						sb.Append(((i == 0) ? " extends " : ",") + SourceWriter.FixGenTypeName(nt.extend[i].name, true));
					}
				}
				if (nt.impl != null && nt.impl.Length > 0)
				{
					for (int i = 0; i < nt.impl.Length; i++)
					{
						sb.Append(((i == 0 && (nt.extend == null || nt.extend.Length == 0)) ? " extends " : ",") + SourceWriter.FixGenTypeName(nt.impl[i].name, true));
					}
				}
			}
			sb.Append(" { \n\n");
			// Each constructor is a list of parameter types; the parameters are named v, v1, v2
			// and so on and passed straight to super, so two parameters give (T0 v, T1 v1) {
			// super(v, v1); }.
			if (nt.constructors != null)
			{
				for (int i = 0; i < nt.constructors.Length; i++)
				{
					sb.Append("  public " + nt.name + "(");
					for (int j = 0; j < nt.constructors[i].Length; j++)
					{
						sb.Append(((j == 0) ? string.Empty : ", ") + SourceWriter.FixGenTypeName(nt.constructors[i][j].name, true) + " v" + ((j == 0) ? string.Empty : string.Empty + j));
					}
					sb.Append(") { super(");
					for (int j = 0; j < nt.constructors[i].Length; j++)
					{
						sb.Append(((j == 0) ? string.Empty : ", ") + "v" + ((j == 0) ? string.Empty : string.Empty + j));
					}
					sb.Append("); } \n");
				}
				sb.Append("\n");
			}
			for (int i = 0; nt.props != null && i < nt.props.Length; i++)
			{
				Prop prop = nt.props[i];
				string propType = SourceWriter.MakePropertyTypeName(prop, options, null, false, true);
				// Only abstract classes mark accessors abstract; every accessor is a declaration
				// without a body.
				string modifier = (nt.kind == IfaceOrCls.ABSTRACT) ? "abstract " : string.Empty;
				string getsetModifier = (prop.access == PropAccessEnum.NoAccess) ? "protected" : "public";
				string setModifier = (prop.access == PropAccessEnum.PublicGet) ? "protected " : getsetModifier;
				// Interfaces declare only public members, so a NoAccess property is skipped
				// entirely and a PublicGet property gets only its getter.
				if ("public".Equals(getsetModifier) || nt.kind != IfaceOrCls.IFACE)
				{
					// The annotation is written again before the setter as well as before the
					// getter.
					if (prop.annot != null)
					{
						sb.Append("  ");
						WriteAnnot(sb, prop.annot);
					}
					sb.Append("  " + modifier + getsetModifier + " " + propType + " get" + prop.name + "(); \n\n");
					if ("public".Equals(setModifier) || nt.kind != IfaceOrCls.IFACE)
					{
						if (prop.annot != null)
						{
							sb.Append("  ");
							WriteAnnot(sb, prop.annot);
						}
						sb.Append("  " + modifier + setModifier + " void set" + prop.name + "(" + propType + " val); \n");
					}
					// A property without an annotation is neither derived nor inverse.
					if ((prop.annot == null || !prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY) && !prop.annot.@params.ContainsKey(Annot.ISINVERSEFOR)) && prop.ptype is IfaceOrCls)
					{
						// Aggregates get _new(), while entity types and selects get _new(Class
						// type), and only when options contains ,New, as in the C# implementation
						// writer.
						if (prop.aggrs != null || (((IfaceOrCls)prop.ptype).annot != null && "EDMDefinedTypeEnum.AGGREGATE".Equals(Sharpen.Extensions.Get(((IfaceOrCls)prop.ptype).annot.@params, Annot.BASEDON))))
						{
							if (supportCreateModelMethods)
							{
								sb.Append("  " + modifier + getsetModifier + " " + propType + " " + prop.name + "_new(); \n");
							}
						}
						else
						{
							if (prop.aggrs == null && ((IfaceOrCls)prop.ptype).annot != null && !((IfaceOrCls)prop.ptype).annot.@params.ContainsKey(Annot.BASEDON))
							{
								if (supportCreateModelMethods)
								{
									sb.Append("  " + modifier + getsetModifier + " " + propType + " " + prop.name + "_new(Class type); \n");
								}
							}
							else
							{
								if (prop.aggrs == null && ((IfaceOrCls)prop.ptype).annot != null && "EDMDefinedTypeEnum.SELECT".Equals(Sharpen.Extensions.Get(((IfaceOrCls)prop.ptype).annot.@params, Annot.BASEDON)))
								{
									if (supportCreateModelMethods)
									{
										sb.Append("  " + modifier + getsetModifier + " " + propType + " " + prop.name + "_new(Class type); \n");
									}
								}
							}
						}
					}
					sb.Append("\n");
				}
			}
			if (nt.annot != null && nt.annot.@params.ContainsKey(Annot.BASEDON) && !"EDMDefinedTypeEnum.SELECT".Equals(Sharpen.Extensions.Get(nt.annot.@params, Annot.BASEDON)) && !"EDMDefinedTypeEnum.AGGREGATE".Equals(Sharpen.Extensions.Get(nt.annot.@params, Annot.BASEDON)))
			{
				object basedOnType = nt.constructors[1][0];
			}
			// Enum constants are listed comma-separated, with no trailing semicolon.
			if (isNamedTypeEnum)
			{
				for (int i = 0; i < ((ClsPredefEnum)nt).items.Length; i++)
				{
					sb.Append(((i == 0) ? "  " : ",") + ((ClsPredefEnum)nt).items[i]);
				}
				sb.Append("\n\n");
			}
			sb.Append("} \n\n");
		}
		/// <summary>
		/// Writes the schema class first, then one file for each IfaceOrCls in typesByName,
		/// skipping ClsPredef.
		/// </summary>
		public override void MakeSources(string folder)
		{
			WriteModule(folder);
			foreach (NamedType namedType in module.typesByName.Values)
			{
				if (namedType is IfaceOrCls && !(namedType is ClsPredef))
				{
					WriteNamedType(new Sharpen.FilePath(folder, namedType.name + ".java"), (IfaceOrCls)namedType);
				}
			}
		}
	}
}
