/*
 * Presents an opaque data object as a typed set aggregate. Reads, size and writes go through
 * ModelFactoryImpl with the schema type a subclass supplies. Writes use the ordinary aggregate
 * setters rather than the inverse ones.
 */
using System;
using Sharpen;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.runtime.impl.noedm;

namespace Melvedex.Express.runtime.impl.noedm
{
	public abstract class SetTypeImpl<T> : SetType<T>, NoEDMObject
	{
		protected object __data;

		public abstract Type __getSchemaType();

		public SetTypeImpl(object data)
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
			return ModelFactoryImpl.setAggrValue(__getSchemaType(), this, index, val, typeof(T));
		}

		public override object setByIndex_new(int index, Type type)
		{
			return ModelFactoryImpl.createAggrElement(__getSchemaType(), this, index, typeof(T), type);
		}

		public override bool Equals(object obj)
		{
			// This equals any NoEDMObject with a matching schema type and wrapped data, whatever
			// its concrete class.
			return obj != null && obj is NoEDMObject && __getSchemaType().Equals(((NoEDMObject)obj).__getSchemaType()) && __data.Equals(((NoEDMObject)obj).__getData());
		}

		public override int GetHashCode()
		{
			// The XOR of both parts stays consistent with Equals.
			return __getSchemaType().GetHashCode() ^ __data.GetHashCode();
		}
	}
}
