/*
 * Bag form of an aggregate: reports the BagType<T> facade and Bag kind, and lets a T[] or a single
 * T convert implicitly into a BagTypeDefault<T>.
 */
using System;
using Melvedex.Express.runtime.impl;

namespace Melvedex.Express.runtime.basetypes
{
    public abstract class BagType<T> : AggregateType<T>
    {
        public override Type getFacadeType() { return typeof(BagType<T>); }

        public override AggregateKind getAggregateKind() { return AggregateKind.Bag; }

        public static implicit operator BagType<T>(T[] arr) { return new BagTypeDefault<T>(arr); }

        public static implicit operator BagType<T>(T el) { return new BagTypeDefault<T>(new T[] { el }); }
    }
}
