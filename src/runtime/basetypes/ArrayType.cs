/*
 * Array form of an aggregate: reports the ArrayType<T> facade and Array kind, and lets a T[] or a
 * single T convert implicitly into an ArrayTypeDefault<T>.
 */
using System;
using Melvedex.Express.runtime.impl;

namespace Melvedex.Express.runtime.basetypes
{
    public abstract class ArrayType<T> : AggregateType<T>
    {
        
        public override Type getFacadeType() { return typeof(ArrayType<T>); }

        public override AggregateKind getAggregateKind() { return AggregateKind.Array; }

        public static implicit operator ArrayType<T>(T[] arr) { return new ArrayTypeDefault<T>(arr); }

        public static implicit operator ArrayType<T>(T el) { return new ArrayTypeDefault<T>(new T[] { el }); }
    }
}
