/*
 * Access levels for generated properties: fully public, public getter only, or protected.
 */
namespace Melvedex.Express.oo.model
{
	public enum PropAccessEnum
	{
		PublicAll,
		PublicGet,
		NoAccess
	}
}
