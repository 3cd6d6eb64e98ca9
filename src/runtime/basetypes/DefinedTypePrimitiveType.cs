using System;

namespace Melvedex.Express.runtime.basetypes
{
    public abstract class DefinedTypePrimitive : DefinedType
    {
        // Some standard ancestor behavior for all defined type primitive types can be placed here
    }

    public abstract class DefinedTypePrimitiveType<T> : DefinedTypePrimitive
    {
        public T Value { get; protected set; }
        
        public DefinedTypePrimitiveType() { Value = default(T); }
        public DefinedTypePrimitiveType(T value) { Value = value; }

        /// <summary> Retrieve the value in its base type representation (Object based) </summary>
        public override Object ValueAsObject { get { return Value; } }

        public override Type ValueType { get { return typeof(T); } }

        /// <summary> Used for automatic grabbing of the generic type value </summary>
        public static implicit operator T(DefinedTypePrimitiveType<T> value)
        {
            // For a value type a null wrapper throws; for a reference type it gives null.
            if (typeof(T).IsValueType && value == null) throw new Exception("Failed to convert null into " + typeof(T).Name);
            return value != null ? value.Value : default(T);
        }
    }
}
