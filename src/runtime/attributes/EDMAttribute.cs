/*
 * Attribute allowed once on a field or property, carrying its name plus string values whose field
 * names match the Annot key constants, such as isDerivedBy and isOptional.
 */
namespace Melvedex.Express.runtime.attributes{

    [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property, AllowMultiple = false)]
    public class EDMAttribute : System.Attribute
    {
        public string name;
        public string isDerivedBy;
        public string isRedeclarationOf;
        public string isInverseFor;
        public string isOptional;
        public string type;

        public EDMAttribute(string name)
        {
            this.name = name;
        }
    }

}
