/*
 * Presents an opaque data object as a typed inverse aggregate. Element reads, size and writes go
 * through ModelFactoryImpl, together with the schema type that each subclass supplies. Writes use
 * the factory's inverse-specific setters.
 */
using System;
using Sharpen;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.runtime.impl.noedm;

namespace Melvedex.Express.runtime.impl.noedm
{
	public abstract class InverseTypeImpl<T> : InverseType<T>, NoEDMObject
	{
		protected object __data;

		public abstract Type __getSchemaType();

		public InverseTypeImpl(object data)
		{
			__data = data;
		}

		public object __getData()
		{
			return __data;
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

		protected override Object __setByIndex(int index, Object val)
		{
			return ModelFactoryImpl.setInverseAggrValue(__getSchemaType(), this, index, val, typeof(T));
		}

		public override object setByIndex_new(int index, Type type)
		{
			return ModelFactoryImpl.createInverseAggrValue(__getSchemaType(), this, index, typeof(T), type);
		}

		public override bool Equals(object obj)
		{
			// This equals any NoEDMObject whose schema type and wrapped data both match, so
			// separate wrappers around the same data compare equal.
			return obj != null && obj is NoEDMObject && __getSchemaType().Equals(((NoEDMObject)obj).__getSchemaType()) && __data.Equals(((NoEDMObject)obj).__getData());
		}

		public override int GetHashCode()
		{
			// Combines the same two parts that Equals compares, so equal objects get equal hashes.
			return __getSchemaType().GetHashCode() ^ __data.GetHashCode();
		}
	}
}
