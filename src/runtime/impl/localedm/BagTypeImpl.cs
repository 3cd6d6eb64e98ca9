/*
 * Refers to a bag stored elsewhere by its numeric id. It forwards every read, write, element
 * creation and size query to static ModelFactoryImpl calls, passing this object, the schema type
 * where needed, and T.
 */
using System;
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl.localedm {
public abstract class BagTypeImpl<T> : Melvedex.Express.runtime.basetypes.BagType<T>, LocalEDMObject {
	protected long __id;

	public abstract Type __getSchemaType();
	public long __getId() {
		return __id;
	}

	public BagTypeImpl(long id) {
		__id = id;
	}

	public override T getByIndex(int index) {
		return (T)ModelFactoryImpl.getAggrValue(__getSchemaType(), this, index, typeof(T));
	}
	
	public override int Length {
		get {
			return (int)ModelFactoryImpl.getAggrSize(this);
		}
	}

	protected override object __setByIndex(int index, object val) {
		return ModelFactoryImpl.setAggrValue(__getSchemaType(), this, index, val, typeof(T));
	}
	public override object setByIndex_new(int index, Type type) {
		return ModelFactoryImpl.createAggrElement(__getSchemaType(), this, index, typeof(T), type);
	}

	/// <summary>
	/// Two objects are equal when they share schema type and id, even across separate wrapper
	/// objects or other LocalEDMObject kinds, and GetHashCode hashes exactly those two values.
	/// </summary>
	public override bool Equals(object obj) {
		return obj != null && obj is LocalEDMObject && __getSchemaType().Equals(((LocalEDMObject)obj).__getSchemaType()) && __id == ((LocalEDMObject)obj).__getId();
	}

 	public override int GetHashCode() { unchecked {
		return __getSchemaType().GetHashCode() ^ (int)(__id & 0xffffffff) ^ (int)((__id >> 32) & 0xffffffff);
	} }
}
}
