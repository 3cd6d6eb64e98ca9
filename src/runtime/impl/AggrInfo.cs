/*
 * Records one aggregate facade type, its known aggregate base, kind and creation delegate.
 */
namespace Melvedex.Express.runtime.impl
{
    using Melvedex.Express.runtime.basetypes;
    using System;

	public class AggrInfo
	{
        public Type facade;
        public Type baseFacade;
        public __create newInst;
        public AggregateKind kind;
	}
}
