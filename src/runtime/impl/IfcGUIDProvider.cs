using System;
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl
{
    /// <summary>
    /// Makes IFC GlobalIds: a new Guid's 128 bits, most significant first, written as 22 digits of
    /// IFC's base-64 alphabet, the first digit holding the top 2 bits and each other digit 6 bits.
    /// </summary>
    public class IfcGUIDProvider : GUIDProvider
    {
        private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public virtual string generateUniqueGUID()
        {
            string hex = Guid.NewGuid().ToString("N");
            char[] id = new char[22];
            int bit = 0;
            for (int d = 0; d < id.Length; d++)
            {
                int value = 0;
                for (int n = d == 0 ? 2 : 6; n > 0; n--, bit++)
                {
                    value = (value << 1) | ((Convert.ToInt32(hex.Substring(bit / 4, 1), 16) >> (3 - bit % 4)) & 1);
                }
                id[d] = Digits[value];
            }
            return new string(id);
        }
    }
}
