/*
 * Base for generators that turn a module's model into source files. Subclasses implement
 * MakeSources and use the static helpers to build property type names: each aggregate kind is
 * nested around the element type, and defined types can be simplified and generic primitives
 * capitalised. Options are one string, set by SetOptions and searched for flags such as
 * ",SimplifyDT," and "HashAttributes(...)". String2File writes the output and records each written
 * file for GetGeneratedFiles.
 */
using System.Collections.Generic;
using Melvedex.Express;
using Melvedex.Express.oo.model;
using Sharpen;

namespace Melvedex.Express.sourcegen
{
	public abstract class SourceWriter
	{
		protected internal Module module;

		/// <summary>
		/// Empty by default, so flag searches find nothing until SetOptions runs.
		/// </summary>
		protected internal string options = string.Empty;

		protected internal AList<FilePath> generatedFiles = new AList<FilePath>();

		public SourceWriter(Module module)
		{
			this.module = module;
		}

		public abstract void MakeSources(string folder);

		protected internal static string MakePropertyTypeName(Prop prop, string options, HashSet<string> aggrs, bool needWrapEnums, bool removeGenericPrimitives)
		{
			// If the outermost aggregate kind is AGGREGATE, the whole type becomes just
			// "Aggregate", with no element type.
			if (prop.aggrs != null && Sharpen.Runtime.EqualsIgnoreCase("AGGREGATE", prop.aggrs[0]))
			{
				return "Aggregate";
			}
			string aggrTypeName = string.Empty;
			string aggrClosing = string.Empty;
			// Example: aggrs ["ListType","SetType"] build "ListType<SetType<" and ">>", so ptype
			// "Foo" gives "ListType<SetType<Foo>>".
			for (int i = 0; prop.aggrs != null && i < prop.aggrs.Length; i++)
			{
				aggrTypeName += prop.aggrs[i] + "<";
				aggrClosing += ">";
			}
			if (prop.ptype == null)
			{
				throw new RuntimeException("NullPointer");
			}
			string name = aggrTypeName + prop.ptype.name + aggrClosing;
			// The flag is matched together with its surrounding commas, so the options string must
			// delimit it that way.
			if (options.Contains(",SimplifyDT,") && prop.ptype is IfaceOrCls)
			{
				IfaceOrCls p = (IfaceOrCls)prop.ptype;
				string based = p.annot != null ? p.annot.@params.Get(Annot.BASEDON) : null;
				if (based != null && !"EDMDefinedTypeEnum.SELECT".Equals(based) && based.StartsWith("EDMDefinedTypeEnum."))
				{
					// Follows the first extended type up to the root, then reads the first entry
					// of its second constructor as the underlying type.
					while (p.extend != null && p.extend.Length > 0)
					{
						p = p.extend[0];
					}
					IfaceOrCls basedPType = p.constructors[1][0];
					string datatype = basedPType.name;
					if (prop.aggrs == null)
					{
						// Capitalised only outside aggregates; for example, "long" becomes "Long".
						datatype = Sharpen.Runtime.Substring(datatype, 0, 1).ToUpper() + Sharpen.Runtime.Substring(datatype, 1);
					}
					if (needWrapEnums && "EDMDefinedTypeEnum.ENUMERATION".Equals(based))
					{
						datatype = "System.Nullable<" + datatype + ">";
					}
					name = aggrTypeName + datatype + aggrClosing;
				}
			}
			name = FixGenTypeName(name, removeGenericPrimitives);
			// Each nested aggregate is listed too: "ListType<ListType<long>>" adds "ListType<long>".
			string nested = name;
			for (int i = 0; aggrs != null && prop.aggrs != null && i < prop.aggrs.Length; i++)
			{
				aggrs.Add(nested);
				nested = Sharpen.Runtime.Substring(nested, nested.IndexOf('<') + 1, nested.LastIndexOf('>'));
			}
			return name;
		}

		protected internal static void AddAggrDTDefinitions(IfaceOrCls nt, HashSet<string> aggrs, bool removeGenericPrimitives)
		{
			if (aggrs == null)
			{
				return;
			}
			// Only types based on AGGREGATE contribute; they add the name of their underlying
			// constructor type.
			if (nt.annot != null && nt.annot.@params.ContainsKey(Annot.BASEDON) && !"EDMDefinedTypeEnum.SELECT".Equals(nt.annot.@params.Get(Annot.BASEDON)) && "EDMDefinedTypeEnum.AGGREGATE".Equals(nt.annot.@params.Get(Annot.BASEDON)))
			{
				IfaceOrCls basedPType = nt.constructors[1][0];
				aggrs.Add(FixGenTypeName(basedPType.name, removeGenericPrimitives));
			}
		}

		protected internal static string FixGenTypeName(string typeName, bool removeGenericPrimitives)
		{
			// Capitalises the first character after the last '<', so "ListType<long>" becomes
			// "ListType<Long>". Names without '<', or calls with the flag off, come back
			// unchanged.
			if (!removeGenericPrimitives || typeName.IndexOf('<') == -1)
			{
				return typeName;
			}
			int index = typeName.LastIndexOf('<');
			typeName = Sharpen.Runtime.Substring(typeName, 0, index + 1) + Sharpen.Runtime.Substring(typeName, index + 1, index + 2).ToUpper() + Sharpen.Runtime.Substring(typeName, index + 2);
			return typeName;
		}

		public virtual void SetOptions(string options)
		{
			this.options = options;
		}

		protected internal virtual string GetHashAttributes()
		{
			if (options.IndexOf("HashAttributes(") != -1)
			{
				// The end position is the first ")" after "HashAttributes(".
				return Sharpen.Runtime.Substring(options, options.IndexOf("HashAttributes(") + "HashAttributes(".Length, options.IndexOf(")", options.IndexOf("HashAttributes(")));
			}
			return null;
		}

		public virtual AList<FilePath> GetGeneratedFiles()
		{
			return generatedFiles;
		}

		protected internal virtual void String2File(FilePath _file, string str)
		{
			if (!_file.GetParentFile().Exists())
			{
				_file.GetParentFile().Mkdirs();
			}
			FileOutputStream output = new FileOutputStream(_file);
			// The text is encoded as ISO-8859-1 bytes, and the file joins generatedFiles only
			// after the stream closes.
			output.Write(Sharpen.Runtime.GetBytesForString(str, "ISO-8859-1"));
			output.Close();
			generatedFiles.Add(_file);
		}
	}
}
