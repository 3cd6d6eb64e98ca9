/*
 * Array aggregate backed by an opaque data object rather than an EDM id. Subclasses name the
 * schema type, and ModelFactoryImpl does each element access, sizing and element creation with
 * this wrapper as the handle. It also supplies the array's base index.
 */
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl.noedm
{
    public abstract class ArrayTypeImpl<T> : ArrayType<T>, NoEDMObject
    {
        protected System.Object __data;
        public abstract System.Type __getSchemaType();
        public System.Object __getData() {
            return __data;
        }

        public ArrayTypeImpl(System.Object data) { 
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
            // Equality is delegated to the data object's own Equals, so __data must be non-null or
            // this throws.
            return (obj != null && obj is NoEDMObject
            && __getSchemaType().Equals(((NoEDMObject)obj).__getSchemaType())
            && __data.Equals(((NoEDMObject)obj).__getData()));
        }

        public override int GetHashCode()
        {
            // Consistent with Equals: two wrappers over equal data of the same schema type hash
            // alike.
            return __getSchemaType().GetHashCode() ^ __data.GetHashCode();
        }

        /// <summary>
        /// Index bounds come from the factory, so callers should not assume indexing starts at
        /// zero.
        /// </summary>
        public override int BaseIndex {
            get {
                return ModelFactoryImpl.getArrayBaseIndex(this);
            }
        }
   }
}
