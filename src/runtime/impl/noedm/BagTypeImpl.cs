/*
 * Bag aggregate that wraps an opaque data object. Subclasses provide the schema type, and every
 * read, write, size query and element creation is forwarded to ModelFactoryImpl together with the
 * element type T.
 */
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl.noedm
{
    public abstract class BagTypeImpl<T> : BagType<T>, NoEDMObject
    {
        protected System.Object __data;
        public abstract System.Type __getSchemaType();
        public System.Object __getData() {
            return __data;
        }

        public BagTypeImpl(System.Object data) { 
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
            // Compares against any NoEDMObject by schema type plus data.Equals, so __data must be
            // non-null.
            return (obj != null && obj is NoEDMObject
            && __getSchemaType().Equals(((NoEDMObject)obj).__getSchemaType())
            && __data.Equals(((NoEDMObject)obj).__getData()));
        }

        public override int GetHashCode()
        {
            // Combines the same two inputs that Equals checks, so equal wrappers hash alike.
            return __getSchemaType().GetHashCode() ^ __data.GetHashCode();
        }
   }
}
