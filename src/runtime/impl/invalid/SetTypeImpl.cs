/*
 * Treats a set of an invalid instance as empty and unwritable. Reads return Length 0, or
 * default(T) for any index, and writes fail in NoWrite with NoWriteException.
 */
using System;
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl.invalid {
public abstract class SetTypeImpl<T> : Melvedex.Express.runtime.basetypes.SetType<T> {
	public abstract Type __getSchemaType();

	public static void NoWrite() {
		throw new NoWriteException("Write operation on invalid instance");
	}

	public SetTypeImpl() {
	}

	public override T getByIndex(int index) {
		return default(T);
	}
	
	public override int Length {
		get {
			return 0;
		}
	}

	protected override object __setByIndex(int index, object val) {
		NoWrite();
		return null;
	}
	public override object setByIndex_new(int index, Type type) {
		NoWrite();
		return null;
	}
}
}
