namespace Melvedex.Express.runtime.attributes
{
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Interface, AllowMultiple = false)]
    public class EDMSchema : System.Attribute{
		
		/// <summary> The name of the EDMDefinedType - don't really need this so much since the defined type name 
		/// should defaultly
		/// be set to the name of the class which we will map to XSD using .NET type system reflection </summary>
		public string name;
		
		/// <summary> The hash attribute list defines attribute names of type XStringType to be synthesized into the 
		/// header of efmv1 serializations.  The class must be known by the AnalysisEDM entity data model </summary>
		public string hashAttributes;

        /// <summary>
        /// The hash attributes field stays null unless it is given as a named argument.
        /// </summary>
        public EDMSchema(string name)
        {
			this.name=name;
		}
	}
}
