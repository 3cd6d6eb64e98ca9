namespace Melvedex.Express.runtime.attributes{
	
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Interface, AllowMultiple = false)]
    public class EDMEntity : System.Attribute {
		
		/// <summary> The name of the EDMDefinedType - don't really need this so much since the defined type name should 
		/// defaultly be set to the name of the class which we will map to XSD using .NET type system reflection </summary>
		public string name;
		
		/// <summary>
		/// Defaults to false, so only abstract entities need to set it.
		/// </summary>
		public bool isAbstract = false;

        public EDMEntity(string name)
        {
			this.name=name;
		}
	}
}
