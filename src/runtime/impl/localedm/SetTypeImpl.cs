/*
 * Set aggregate kept in a local EDM store and identified by a numeric id. Subclasses supply the
 * schema type, and each element access, the size and element creation go to ModelFactoryImpl,
 * using the plain setAggrValue and createAggrElement calls.
 */
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl.localedm
{
    public abstract class SetTypeImpl<T> : SetType<T>, LocalEDMObject
    {
        protected long __id;
        public abstract System.Type __getSchemaType();
        public long __getId()
        {
            return __id;
        }

        public SetTypeImpl(long id)
        {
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
            return ModelFactoryImpl.setAggrValue(__getSchemaType(), this, index, val, typeof(T));
        }

        public override System.Object setByIndex_new(int index, System.Type type)
        {
            return ModelFactoryImpl.createAggrElement(__getSchemaType(), this, index, typeof(T), type);
        }

        public override bool Equals(object obj)
        {
            // Any LocalEDMObject with the same schema type and id counts as equal, whatever its
            // concrete class.
            return (obj != null && obj is LocalEDMObject
                && __getSchemaType().Equals(((LocalEDMObject)obj).__getSchemaType())
                && __id == ((LocalEDMObject)obj).__getId());
        }

        public override int GetHashCode()
        {
            // Hash uses the same two inputs as Equals. XORing the id's high and low halves makes
            // id 0x300000005 contribute 3 ^ 5 = 6.
            return __getSchemaType().GetHashCode() ^ (int)(__id & 0xffffffff) ^ (int)((__id >> 32) & 0xffffffff);
        }
    }
}
