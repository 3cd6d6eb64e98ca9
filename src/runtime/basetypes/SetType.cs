/*
 * Set form of an aggregate: reports the SetType<T> facade and Set kind, and lets a T[] or a single
 * T convert implicitly into a SetTypeDefault<T>.
 */
using System;
using Melvedex.Express.runtime.impl;

namespace Melvedex.Express.runtime.basetypes
{
    public abstract class SetType<T> : AggregateType<T>
    {
        public override Type getFacadeType() { return typeof(SetType<T>); }

       
        public override AggregateKind getAggregateKind() { return AggregateKind.Set; }

        public static implicit operator SetType<T>(T[] arr) { return new SetTypeDefault<T>(arr); }

        public static implicit operator SetType<T>(T el) { return new SetTypeDefault<T>(new T[] { el }); }

 
      
    }
}
