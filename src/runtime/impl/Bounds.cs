/*
 * Holds one aggregate bound pair; nested links to the next inner bounds.
 */
namespace Melvedex.Express.runtime.impl
{
    public class Bounds
    {
        public bool unique, optional;
        public int low, high;
        public Bounds nested;
    }
}
