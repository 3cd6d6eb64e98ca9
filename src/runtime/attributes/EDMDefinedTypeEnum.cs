/*
 * Categories of defined types; BASEDON annotation values refer to these names as text.
 */
namespace Melvedex.Express.runtime.attributes
{
	public enum EDMDefinedTypeEnum
	{
		PRIMITIVE,
		ENUMERATION,
		AGGREGATE,
		ENTITY,
		SELECT
	}
}
