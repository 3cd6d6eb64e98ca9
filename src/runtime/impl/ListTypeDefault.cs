/*
 * Stores list items in a T[] held by reference. getByIndex and __setByIndex use its positions
 * directly from 0, and Length is the array's length, fixed at construction.
 */
using System;
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl {
public class ListTypeDefault<T> : Melvedex.Express.runtime.basetypes.ListType<T>, DefaultObject {
	/// <summary>
	/// Shared by all lists made without an array, so those lists are empty.
	/// </summary>
	protected static T[] __dataEmpty = new T[0];
	protected T[] __data;

	public ListTypeDefault() {
		__data = __dataEmpty;
	}
	
	public ListTypeDefault(T[] arr) {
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
}
}
