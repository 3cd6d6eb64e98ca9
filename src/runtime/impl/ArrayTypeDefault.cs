/*
 * Wraps a T[] as an array aggregate and indexes it directly from 0. The array is kept by
 * reference, so its length never changes and writes through __setByIndex land in the caller's
 * array.
 */
using System;
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl {
public class ArrayTypeDefault<T> : Melvedex.Express.runtime.basetypes.ArrayType<T>, DefaultObject {
	/// <summary>
	/// Shared empty array for the parameterless constructor, so such instances report Length 0.
	/// </summary>
	protected static T[] __dataEmpty = new T[0];
	protected T[] __data;

	public ArrayTypeDefault() {
		__data = __dataEmpty;
	}

	public ArrayTypeDefault(T[] arr) {
		__data = arr;
	}

	public override T getByIndex(int index) {
		return __data[index];
	}
	
	public override int Length {
		get {
			return __data.Length;
		}
	}

	protected override object __setByIndex(int index, object val) {
		if (index == -1) throw new Exception("Not implemented.");
		__data[index] = (T)val;
		return val;
	}
	public override object setByIndex_new(int index, Type type) {
		throw new Exception("Not implemented.");
	}

	public override int BaseIndex {
		get {
			return 0;
		} 
	}
}
}
