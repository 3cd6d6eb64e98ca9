/*
 * Delegate signatures for creating objects and for reading or writing properties by integer index.
 */
namespace Melvedex.Express.runtime.impl
{
	public delegate object __create(object param);
	public delegate object __getProperty(object o, int idx);
	public delegate void __setProperty(object o, int idx, object val);
}
