namespace Melvedex.Express.runtime.impl
{
    using Melvedex.Express.runtime.basetypes;
    using System;
    using System.Collections.Generic;

    // neccessary if we store instances of this aggregation type in a subtype
    // and can handle complex value datatypes (defined types).
    // so it needs an arraylist
    public class SimpleAggr : List<Object>, Aggregate
	{
		public SimpleAggr()
		{
		}

        public Type getFacadeType()
        {
            return typeof(List<object>);
        }
		
		public AggregateKind getAggregateKind()
        {
            return AggregateKind.List;
        }

		public Type ElementType
		{
			get {
			    return typeof(Object);
			}
		}

		int Aggregate.Length
		{
			get
			{
				return base.Count;
			}
		}

        int Aggregate.BaseIndex {
			get
			{
				return 0;
			}
		}

        public Object setByIndex(int index, Object val)
		{
			// Index -1 appends. Any other out-of-range index throws from the list indexer.
			if(index == -1) Add(val);
            else this[index] = val;
			return val;
		}

		public Object setByIndex_new(int index, Type type)
		{
            // type must have a public parameterless constructor.
            Object val = type.GetConstructor(new Type[] {}).Invoke(new Object[] {}); 
			return setByIndex(index, val);
		}

		Object Aggregate.getByIndex(int index)
		{
		    return base[index];
		}
	}
}
