/*
 * Exposes a list aggregate that is known only by its numeric id. Subclasses supply the schema
 * type, and each read, write, size query and element creation is handed to static ModelFactoryImpl
 * helpers together with that type and T.
 */
using System;
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl.localedm
{
    public abstract class ListTypeImpl<T> : Melvedex.Express.runtime.basetypes.ListType<T>, LocalEDMObject
    {
        protected long __id;
        public abstract Type __getSchemaType();

        #region EDMObject Members

        public long __getId() { return __id; }

        #endregion
        
        #region LocalEDMObject Members

        public ListTypeImpl(long id) { __id = id; }

        #endregion

        #region ListType<T> Members

        public override T getByIndex(int index)
        {
            // The helper returns an object that is cast here, so its runtime type must be T or
            // convertible by cast.
            return (T)ModelFactoryImpl.getAggrValue(__getSchemaType(), this, index, typeof(T));
        }

        public override int Length
        {
            // The size helper's result is narrowed to int.
            get { return (int)ModelFactoryImpl.getAggrSize(this); }
        }

        protected override object __setByIndex(int index, object val)
        {
            return ModelFactoryImpl.setAggrValue(__getSchemaType(), this, index, val, typeof(T));
        }

        public override object setByIndex_new(int index, Type type)
        {
            return ModelFactoryImpl.createAggrElement(__getSchemaType(), this, index, typeof(T), type);
        }

        public override bool Equals(object obj)
        {
            // Two wrappers are equal when their schema types and ids match, even if they are
            // separate objects.
            return ( (obj != null) && (obj is LocalEDMObject) &&
                     (__getSchemaType().Equals(((LocalEDMObject)obj).__getSchemaType())) &&
                     (__id == ((LocalEDMObject)obj).__getId()) );
        }

        public override int GetHashCode()
        {
            // Folds the 64-bit id into 32 bits by XOR of its halves, so for id 0x100000002 that
            // gives 1 ^ 2 = 3, then XORs in the schema type's hash.
            return (__getSchemaType().GetHashCode() ^ ((int) (__id & 0xFFFFFFFF)) ^ ((int) ((__id >> 32) & 0xFFFFFFFF)));
        }

        #endregion
    }
}
