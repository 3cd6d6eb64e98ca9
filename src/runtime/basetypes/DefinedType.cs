/*
 * Base for defined types that wrap one value, giving value-based equality, hashing and string form
 * on top of the abstract ValueAsObject and ValueType.
 */
using System;
using System.Reflection;

namespace Melvedex.Express.runtime.basetypes
{
    public abstract class DefinedType{
		
		/// <summary> Retrieve the value in its base type representation (Object based) </summary>
		public abstract System.Object ValueAsObject { get; }

        public abstract Type ValueType { get; }

        public DefinedType()
        {
        }

        public static Type GetValueType(Type type)
        {
            // Starts from the base type, so the class passed in is itself skipped. It returns the
            // first type argument of the nearest generic ancestor, e.g. string for class X :
            // DefinedTypePrimitiveType<string>, and null when no ancestor is generic.
            type = type.BaseType;
            while (type != null)
            {
                if (type.IsGenericType)
                {
                    return type.GetGenericArguments()[0];
                }
                type = type.BaseType;
            }
            return null;
        }

        public override bool Equals(object obj)
        {
            object myV = ValueAsObject;
            // Equal only when both have the same runtime type and both values are null or equal,
            // so the same value held in two different defined types compares unequal.
            return obj != null && GetType().Equals(obj.GetType()) && ((myV == null && ((DefinedType)obj).ValueAsObject == null) || (myV != null && myV.Equals(((DefinedType)obj).ValueAsObject)));
        }

        public override int GetHashCode()
        {
            object myV = ValueAsObject;
            // Mixes in the runtime type's hash so that it stays consistent with Equals.
            return myV == null ? GetType().GetHashCode() : myV.GetHashCode() ^ GetType().GetHashCode();
        }

        public override string ToString()
        {
            return ValueAsObject.ToString();
        }

        public Type getFacadeType()
        {
            return GetType();
        }
    }


}
