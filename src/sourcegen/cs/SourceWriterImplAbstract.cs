/*
 * Base for generators that emit C# implementation classes for a schema module. MakeSources drives
 * the run. It first writes one _Impl file per non-class named type, through WriteNamedType and the
 * subclass's WriteNamedTypeContent. It then collects aggregate type names from class-kind types
 * into Aggrs, has the subclass write the module class, and finally writes the shared collection
 * implementations. Subclasses set implStr, aggrInitCode and aggrCreateCode in their constructors,
 * and these strings are pasted into namespaces, generated constructors and create calls.
 */
using System.Collections.Generic;
using System.Text;
using Melvedex.Express.oo.model;
using Sharpen;

namespace Melvedex.Express.sourcegen.cs {
	public abstract class SourceWriterImplAbstract : SourceWriter {
		// variables to be configured per implementation
		protected internal string implStr;

		protected internal string aggrInitCode;

		protected internal string aggrCreateCode;

		/// <summary>
		/// Holds aggregate type names such as ListType&lt;Foo&gt;; MakeSources fills it before
		/// WriteModule reads it.
		/// </summary>
		protected internal HashSet<string> Aggrs = new HashSet<string>();

		public SourceWriterImplAbstract(Module module) : base(module) {
		}

		protected internal static void AddCommonImports(StringBuilder sb, string moduleName, string implStr) {
			SourceWriterHelper.AddCommonImports(sb);
			sb.Append("using Melvedex.Express.runtime.impl." + implStr + "; \n\n");
			sb.Append("using Melvedex.Express.schemas." + moduleName + "; \n\n");
		}

		protected internal virtual void WriteAggregatesCreateMethods(StringBuilder sb, string initCode, bool removeGenericPrimitives) {
			int i = 0;
			foreach (string s0 in Aggrs) {
				string s = FixGenTypeName(s0, removeGenericPrimitives);
				// Splits at the first '<' and the last '>', so each entry must contain both:
				// "ListType<Foo>" gives aggrName "ListType" and elementType "Foo", and the emitted
				// method returns new ListType_Impl<Foo> followed by aggrCreateCode; the number
				// after __createAggr follows the set's enumeration order.
				string aggrName = s.Substring(0, s.IndexOf('<'));
				string elementType = Sharpen.Runtime.Substring(s, s.IndexOf('<') + 1, s.LastIndexOf('>'));

				sb.Append("  static public " + s + " " + "__createAggr" + i + "(object id) " + "{ " + "return new " + aggrName + "_Impl" + "<" + elementType + ">" + aggrCreateCode + "; " + "}\n");

				i++;
			}
		}

		internal abstract void WriteModule(string folder);

		protected internal virtual void WriteAggregatesImplOverride(string folder, string initCode, bool removeGenericPrimitives) {
			string[] collections = new[] {"ArrayType", "ListType", "BagType", "SetType", "InverseType"};

			for (int i = 0; i < collections.Length; i++) {
				StringBuilder sb = new StringBuilder();
				AddCommonImports(sb, module.name, implStr);
				sb.Append("namespace Melvedex.Express.schemas." + module.name + ".impl." + implStr + " { \n\n");

				sb.Append("public class " + collections[i] + "_Impl<T> : " + collections[i] + "Impl<T>" + " { \n\n");

				sb.Append("  override public Type __getSchemaType() { " + "return typeof(Melvedex.Express.schemas." + module.name + "." + module.name + "); " + "}\n");

				// initCode supplies the constructor's parameters and base call, e.g. "(long id) :
				// base(id)" yields public ListType_Impl(long id) : base(id) { }.
				sb.Append("  public " + collections[i] + "_Impl" + initCode + " { }\n");

				sb.Append("} \n");
				sb.Append("} \n");

				String2File(new FilePath(folder, collections[i] + "_Impl.cs"), sb.ToString());
			}
		}

		internal abstract void WriteNamedTypeContent(StringBuilder sb, IfaceOrCls nt);

		protected internal virtual void WriteNamedType(FilePath _file, IfaceOrCls nt) {
			if (nt is ClsPredef) {
				return;
			}
			StringBuilder sb = new StringBuilder();
			AddCommonImports(sb, module.name, implStr);
			sb.Append("namespace Melvedex.Express.schemas." + module.name + ".impl." + implStr + " { \n\n");

			WriteNamedTypeContent(sb, nt);

			sb.Append("} \n");

			String2File(_file, sb.ToString());
		}

		public override void MakeSources(string folder) {
			// Write skeleton implementation files for named type

			foreach (NamedType nt in module.typesByName.Values) {
				if (nt is IfaceOrCls && !(nt is ClsPredefEnum) && (((IfaceOrCls) nt).kind != IfaceOrCls.CLASS)) {
					WriteNamedType(new FilePath(folder, nt.name + "_Impl.cs"), (IfaceOrCls) nt);
				}
			}

			// Identify ad DT aggregates

			foreach (NamedType nt in module.typesByName.Values) {
				if (nt is IfaceOrCls && !(nt is ClsPredefEnum) && (((IfaceOrCls) nt).kind == IfaceOrCls.CLASS)) {
					AddAggrDTDefinitions((IfaceOrCls) nt, Aggrs, false);
				}
			}

			// WriteModule must run after the aggregate scan, since its create methods are
			// generated from Aggrs.
			WriteModule(folder);
			WriteAggregatesImplOverride(folder, aggrInitCode, false);
		}
	}
}
