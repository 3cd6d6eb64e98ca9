/*
 * Bag-based aggregate that reports its own InverseType<T> facade and the Inverse kind, keeping all
 * other bag behaviour.
 */
using System;
using Melvedex.Express.runtime.impl;

namespace Melvedex.Express.runtime.basetypes
{
    public abstract class InverseType<T> : BagType<T>
    {
        public override Type getFacadeType() { return typeof(InverseType<T>); }

        public override AggregateKind getAggregateKind() { return AggregateKind.Inverse; }
    }
}
