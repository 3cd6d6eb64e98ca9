/*
 * Holds one annotation on a generated type or property: a type tag, a name, and string parameters
 * keyed by names such as those in keyNames.
 */
using System.Collections.Generic;

namespace Melvedex.Express.oo.model{
	
	public class Annot{
		
		public static readonly string BASEDON="basedOn";
		public static readonly string ISDERIVEDBY="isDerivedBy";
		public static readonly string ISREDECLARATIONOF="isRedeclarationOf";
		public static readonly string ISINVERSEFOR="isInverseFor";
		public static readonly string ISOPTIONAL="isOptional";
        public static readonly string ISABSTRACT = "isAbstract";

        public static readonly string TYPE="type";
		public static readonly string EDMATTRIBUTE = "EDMAttribute";
        public static readonly string EDMEntity = "EDMEntity";
		public static readonly string EDMDefinedType = "EDMDefinedType";
        public static readonly string EDMDefinedTypeEnum = "EDMDefinedTypeEnum";
        public static string[] keyNames ={BASEDON, ISDERIVEDBY, ISREDECLARATIONOF, ISINVERSEFOR, ISOPTIONAL};

        public static Dictionary<string, string> noParams = new Dictionary<string, string>(1);

        public string type;
		public string name;

		public Dictionary<string, string> @params = noParams;

	    public Annot(string type, string name) : this(type, name, null)
	    {
	    }

	    public Annot(string type, string name, string[] @params)
		{
			this.type = type;
			this.name = name;
			if (@params != null)
			{
				this.@params = new Dictionary<string, string>();
				// Reads the array as alternating key and value, e.g.
				// {"basedOn","x","isOptional","true"} gives two entries; with an odd length the
				// last element is ignored, and a repeated key keeps its last value.
				for (int i = 0; i < @params.Length / 2; i++)
					this.@params[@params[i*2]] = @params[i*2 + 1];
			}
		}
	}
}
