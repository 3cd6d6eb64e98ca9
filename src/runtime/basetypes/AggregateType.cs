/*
 * Abstract base for indexed aggregate collections, exposed both as IEnumerable<T> and as the
 * untyped Aggregate interface. Subclasses supply storage through getByIndex, __setByIndex,
 * setByIndex_new and Length, and every other member is built on those four, with index -1 meaning
 * append. getByIndex, setByIndex and the indexer count from 0, while the ...Base methods count
 * from BaseIndex.
 */
using System;
using System.Collections.Generic;

namespace Melvedex.Express.runtime.basetypes
{
    public abstract class AggregateType<T> : System.Collections.Generic.IEnumerable<T>, basetypes.Aggregate
    {

        /// <summary>
        /// Walks the aggregate by index through getByIndex. The length is read once in the
        /// constructor, so elements appended during enumeration are not visited, and null slots are
        /// yielded as null.
        /// </summary>
        public class EnumeratorImpl<TT> : System.Collections.Generic.IEnumerator<TT> 
        {
            AggregateType<TT> aggr; int index; int length;
            TT current;

            public EnumeratorImpl(AggregateType<TT> aggr)
            {
                this.aggr = aggr; index = -1; current = default(TT);
                length = aggr.Length;
            }
            public bool MoveNext()
            {
                // index starts at -1, so the first call moves to 0; with length 2 the calls return
                // true, true, false.
                if (++index >= length) return false;
                current = (TT) aggr.getByIndex(index);
                
                return true;
            }
            public TT Current { get { return current; } }
            /// <summary>
            /// Reset rewinds the index but leaves Current on the last element until MoveNext runs
            /// again.
            /// </summary>
            public void Reset() { index = -1; }
            object System.Collections.IEnumerator.Current { get { return Current; } }
            void IDisposable.Dispose() { }
        }

        public abstract T getByIndex(int index);

        public T getByIndex_newIfNull(int index) { return getByIndex_newIfNull<T>(index); }
        /// <summary>
        /// When the slot is null, a new TT instance is created at that same index through
        /// setByIndex_new and returned instead.
        /// </summary>
        public T getByIndex_newIfNull<TT>(int index) where TT : T
        {
            T val = getByIndex(index);
            return val == null ? (T) setByIndex_new<TT>(index) : val;
        }
        public TT getByIndex_cast<TT> (int index)  where TT:T
        {
            T val = getByIndex(index);
            // Returns default(TT) rather than throwing when the slot is null or holds a value not
            // assignable to TT.
            return val == null || !typeof(TT).IsAssignableFrom(val.GetType()) ? default(TT) : (TT) val;
        }

        public T getFirst() { return Length > 0 ? getByIndex(0) : default(T); }
        public T getFirst_newIfNull() { return getFirst_newIfNull<T>(); }
        public T getFirst_newIfNull<TT>() where TT : T
        {
            T first = getFirst();
            // The new element is appended at index -1, not placed at index 0, so when slot 0 is
            // null and Length is above 0, the returned object is not the first element.
            return first == null ? (T) add_new<TT>() : first;
        }
        public TT getFirst_cast<TT> ()  where TT:T
        {
            T first = getFirst();
            return first == null || !typeof(TT).IsAssignableFrom(first.GetType()) ? default(TT) : (TT) first;
        }
        
        public abstract int Length { get; }
        
        /// <summary>
        /// getByIndexBase(index) reads getByIndex(index - BaseIndex); with the default of 1,
        /// getByIndexBase(1) reads position 0.
        /// </summary>
        public virtual int BaseIndex { get { return 1; } }

        protected abstract object __setByIndex(int index, object val);

        /// <summary>
        /// Goes through the explicit Aggregate.setByIndex so that typed and untyped writes share
        /// __setByIndex; the returned object is cast back to T.
        /// </summary>
        public T setByIndex(int index, T val) { return (T) ((Aggregate) this).setByIndex(index, val); }
        
        public T setByIndex_new (int index) { return setByIndex_new<T>(index); }
        /// <summary>
        /// A null from the untyped overload becomes default(TT) instead of failing the cast.
        /// </summary>
        public TT setByIndex_new<TT>(int index) where TT : T { object val = setByIndex_new(index, typeof(TT)); return (TT) (val == null ? default(TT) : val); }
        public abstract object setByIndex_new(int index, Type type);

        object Aggregate.setByIndex(int index, object val) { return __setByIndex(index, val); }
        
        public T add(T val) { return setByIndex(-1, val); }
        
        public T add_new() { return setByIndex_new(-1); }
        public TT add_new<TT>() where TT : T { return setByIndex_new<TT>(-1); }

        public void addAll(System.Collections.Generic.IEnumerable<T> coll)
        {
            foreach (T el in coll) add(el);
        }

        /// <summary>
        /// Compares val's Equals against each slot in order and clears only the first match,
        /// returning the removed element, or default(T) when nothing matches.
        /// </summary>
        public T remove(T val)
        {
            object val2 = val; object val3 = null;
            for (int i = 0, len = Length; i < len; ++i)
                if (val2.Equals(val3 = (object) getByIndex(i)))
                {
                    ((Aggregate)this).setByIndex(i, null); // We cannot remove it since we want indexing to be preserved
                    return (T) val3;
                }
            return default(T);
        }

        public void removeAll(System.Collections.Generic.IEnumerable<T> coll)
        {
            // Each element goes through remove, so at most one matching slot per element is
            // cleared.
            foreach (T el in coll) remove(el);
        }

        
        public System.Type ElementType { get { return typeof(T); } }
        public IEnumerator<T> GetEnumerator()
        {
            return new EnumeratorImpl<T>(this);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public abstract System.Type getFacadeType();
        
        public abstract AggregateKind getAggregateKind();

         object Aggregate.getByIndex(int index)
        {
            return getByIndex(index);
        }

         /// <summary>
         /// The indexer counts from 0, unlike getByIndexBase and setByIndexBase.
         /// </summary>
         public T this[int index] { get { return getByIndex(index); } set { setByIndex(index, value); } }

         public T getByIndexBase(int index) { return getByIndex(index - BaseIndex); }
         public T setByIndexBase(int index, T val) { return setByIndex(index - BaseIndex, val); }
      
    }
}
