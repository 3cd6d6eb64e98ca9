/*
 * List form of an aggregate: reports the ListType<T> facade and List kind, and lets a T[] or a
 * single T convert implicitly into a ListTypeDefault<T>.
 */
using System;
using System.Collections.Generic;
using Melvedex.Express.runtime.impl;

namespace Melvedex.Express.runtime.basetypes
{
    public abstract class ListType<T> : AggregateType<T>
    {
        public override Type getFacadeType() { return typeof(ListType<T>); }
       
        public override AggregateKind getAggregateKind() { return AggregateKind.List; }

        public static implicit operator ListType<T>(T[] arr) { return new ListTypeDefault<T>(arr); }

        public static implicit operator ListType<T>(T el) { return new ListTypeDefault<T>(new T[] { el }); }
    }
}
