/*
 * Kinds of collection an Aggregate reports through getAggregateKind.
 */
using System;
namespace Melvedex.Express.runtime.basetypes
{
	public enum AggregateKind
	{
		Array,
		List,
		Bag,
		Set,
		Inverse
	}
}
