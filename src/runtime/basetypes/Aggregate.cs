/*
 * Contract for runtime collection values: indexed get and set from BaseIndex, element type,
 * length, kind and enumeration.
 */
using System;
using System.Collections;
namespace Melvedex.Express.runtime.basetypes
{
	public interface Aggregate : IEnumerable
	{
		Type getFacadeType();
		Type ElementType {get;}
		object getByIndex(int index);
		object setByIndex(int index, object val);
		object setByIndex_new(int index, Type type);
		int Length {get;}
		int BaseIndex {get;}
		AggregateKind getAggregateKind();
	}
}
