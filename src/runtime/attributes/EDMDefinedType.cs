namespace Melvedex.Express.runtime.attributes
{
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Interface, AllowMultiple = false)]
    public class EDMDefinedType : System.Attribute{
	
		/// <summary> Defines the fact that this is a primitive (simple) type </summary>
		public const EDMDefinedTypeEnum PRIMITIVE=EDMDefinedTypeEnum.PRIMITIVE;
		
		/// <summary> Defines the fact that this is an enumeration type which may also optionally contain a fixed list of values.  
		/// Not that the facade may be templated such that the first type argument specifies the header type of enumeration values </summary>
		public const EDMDefinedTypeEnum ENUMERATION=EDMDefinedTypeEnum.ENUMERATION;
		
		/// <summary> Defines the fact that the defined type is just another name for an aggregation type </summary>
		public const EDMDefinedTypeEnum AGGREGATE=EDMDefinedTypeEnum.AGGREGATE;
		
		/// <summary> Defines the fact that the defined type is just another name for an entity type </summary>
		public const EDMDefinedTypeEnum ENTITY=EDMDefinedTypeEnum.ENTITY;
		
		/// <summary> Defines the fact that the defined type is a select type.  Such a statement is optional and in addition to 
		/// the Java functionality of using interfaces to define the lineage of entities in select statements </summary>
		public const EDMDefinedTypeEnum SELECT=EDMDefinedTypeEnum.SELECT;
		
		/// <summary> The name of the EDMDefinedType - don't really need this so much since the defined type name should defaultly 
		/// be set to the name of the class which we will map to XSD using .NET type system reflection </summary>
		public string name;
		
		/// <summary> Used for a *defined type* it asserts the fundamental Express type on which this defined type is built - usually in test mode </summary>
		public EDMDefinedTypeEnum basedOn;
		
		/// <summary> This is the name used by IFC to specify the type of this it must be a type which is defined in the schema </summary>
		public string type;

      /// <summary>
      /// Only the name is required; basedOn and type keep their defaults unless set by name.
      /// </summary>
      public EDMDefinedType(string name)
      {
			this.name=name;
		}
	}
}
