using System;

namespace Melvedex.Express.runtime.basetypes
{
    public abstract class DefinedTypeAggregate : DefinedType
    {
    }

    public abstract class DefinedTypeAggregateType<T, ET> : DefinedTypeAggregate
    {
        public T Value { get; protected set; }

        public DefinedTypeAggregateType() { Value = default(T); }
        public DefinedTypeAggregateType(T value) { Value = value; }

        /// <summary> Retrieve the value in its base type representation (Object based) </summary>
        public override Object ValueAsObject { get { return Value; } }

        public override Type ValueType { get { return typeof(T); } }

        /// <summary> Used for automatic grabbing of the generic type value </summary>
        public static implicit operator T(DefinedTypeAggregateType<T, ET> value)
        {
            // For value types a null wrapper cannot convert, so it throws; for reference types a
            // null wrapper becomes null.
            if (typeof(T).IsValueType && value == null) throw new Exception("Failed to convert null into " + typeof(T).Name);
            return value != null ? value.Value : default(T);
        }

        public ET this[int index]
        {
            // Only works when Value implements Aggregate; otherwise the cast throws.
            get { return (ET) ((Aggregate) (object) Value).getByIndex(index); }
            set { ((Aggregate) (object) Value).setByIndex(index, value); }
        }
    }
}
