/*
 * Models an array aggregate of an invalid instance as empty and read-only. Length and BaseIndex
 * are 0, any index reads default(T), and both write paths call NoWrite, whose NoWriteException
 * means their return null is never reached.
 */
using System;
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl.invalid {
public abstract class ArrayTypeImpl<T> : Melvedex.Express.runtime.basetypes.ArrayType<T> {
	public abstract Type __getSchemaType();

	public static void NoWrite() {
		throw new NoWriteException("Write operation on invalid instance");
	}

	public ArrayTypeImpl() {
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

	public override int BaseIndex {
		get {
			return 0;
		}
	}
}
}
