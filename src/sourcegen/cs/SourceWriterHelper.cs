/*
 * Appends a fixed header of using directives to generated C# source: the runtime namespaces and
 * the type aliases that generated code relies on.
 */
using System.Text;

namespace Melvedex.Express.sourcegen.cs {
	public class SourceWriterHelper {
		public static void AddCommonImports(StringBuilder sb) {
			sb.Append("using System.Collections; \n");

			sb.Append("using System.Collections.Generic; \n");

			sb.Append("using Melvedex.Express.runtime.basetypes; \n");

			sb.Append("using Melvedex.Express.runtime.attributes; \n\n");

			sb.Append("using Melvedex.Express.runtime.impl; \n");

			// These aliases let generated code use short names; lowercase boolean is a plain bool,
			// while Boolean, Double, Long, Date and LogicalType are nullable, so a missing value
			// can be null.
			sb.Append("using  Object = System.Object; \n");

			sb.Append("using  Class = System.Type; \n");

			sb.Append("using  Type = System.Type; \n");

			sb.Append("using  Date = System.Nullable<System.DateTime>; \n");

			sb.Append("using  String = System.String; \n");

			sb.Append("using  boolean = System.Boolean; \n");

			sb.Append("using  Boolean = System.Nullable<System.Boolean>; \n");

			sb.Append("using  Double = System.Nullable<System.Double>; \n");

			sb.Append("using  Long = System.Nullable<System.Int64>; \n");

			sb.Append("using  LogicalType = System.Nullable<Melvedex.Express.runtime.basetypes.LogicalType>; \n\n");
		}
	}
}
