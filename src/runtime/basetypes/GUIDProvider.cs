/*
 * Contract for a source of unique GUID strings.
 */
namespace Melvedex.Express.runtime.basetypes
{
	public interface GUIDProvider
	{
		string generateUniqueGUID();
	}
}
