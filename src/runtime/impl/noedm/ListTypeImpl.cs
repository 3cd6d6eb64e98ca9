using Melvedex.Express.runtime.impl.localedm;

namespace Melvedex.Express.runtime.impl.noedm
{
    /// <summary>
    /// List aggregate that wraps an opaque data object. Subclasses supply the schema type, and
    /// element access, length and element creation all go through ModelFactoryImpl, with typeof(T)
    /// telling it what type each element has.
    /// </summary>
    public abstract class ListTypeImpl<T> : basetypes.ListType<T>, NoEDMObject
    {
        protected System.Object __data;
        public abstract System.Type __getSchemaType();
        public System.Object __getData() {
            return __data;
        }

        public ListTypeImpl(System.Object data) { 
            __data = data;
        }

        public override T getByIndex(int index)
        {
            return (T)ModelFactoryImpl.getAggrValue(__getSchemaType(), this, index, typeof(T));
        }

        public override int Length
        {
            get
            {
                return (int)ModelFactoryImpl.getAggrSize(this);
            }
        }

        protected override System.Object __setByIndex(int index, System.Object val)
        {
            return ModelFactoryImpl.setAggrValue(__getSchemaType(), this, index, val, typeof(T));
        }

        public override System.Object setByIndex_new(int index, System.Type type)
        {
            return ModelFactoryImpl.createAggrElement(__getSchemaType(), this, index, typeof(T), type);
        }

        public override bool Equals(object obj)
        {
            // Matches any NoEDMObject with an equal schema type and data. A null __data makes this
            // throw.
            return (obj != null && obj is NoEDMObject
            && __getSchemaType().Equals(((NoEDMObject)obj).__getSchemaType())
            && __data.Equals(((NoEDMObject)obj).__getData()));
        }

        public override int GetHashCode()
        {
            // Uses the same inputs as Equals, so two wrappers over equal data of the same schema
            // type hash alike.
            return __getSchemaType().GetHashCode() ^ __data.GetHashCode();
        }
   }
}
