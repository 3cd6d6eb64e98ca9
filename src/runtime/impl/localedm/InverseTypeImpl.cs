/*
 * Inverse aggregate kept in a local EDM store. The object holds only a numeric id, and reads,
 * writes, size and element creation all go to ModelFactoryImpl, with the subclass's schema type
 * and this object as the handle. Writes use the inverse-specific factory calls.
 */
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl.localedm
{
    public abstract class InverseTypeImpl<T> : InverseType<T>, LocalEDMObject
    {
        protected long __id;
        public abstract System.Type __getSchemaType();
        public long __getId()
        {
            return __id;
        }

        public InverseTypeImpl(long id) { 
            __id = id;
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
            return ModelFactoryImpl.setInverseAggrValue(__getSchemaType(), this, index, val, typeof(T));
        }
        
        public override System.Object setByIndex_new(int index, System.Type type)
        {
            return ModelFactoryImpl.createInverseAggrValue(__getSchemaType(), this, index, typeof(T), type);
        }

        public override bool Equals(object obj)
        {
            // Accepts any LocalEDMObject, not just this class, so objects of different classes are
            // equal when their schema type and id match.
            return (obj != null && obj is LocalEDMObject
                && __getSchemaType().Equals(((LocalEDMObject)obj).__getSchemaType())
                && __id == ((LocalEDMObject)obj).__getId());
        }

        public override int GetHashCode()
        {
            // Folds the 64-bit id into 32 bits by XORing its halves, then mixes in the schema
            // hash. For example, id 0x100000002 gives 1 ^ 2 = 3.
            return __getSchemaType().GetHashCode() ^ (int)(__id & 0xffffffff) ^ (int)((__id >> 32) & 0xffffffff);
        }
    }
}
