/*
 * Enumerates the kinds of named types the express model distinguishes.
 */
namespace Melvedex.Express.express.model
{
	public enum NIType
	{
		DefTypePrimitive,
		DefTypeEnum,
		DefTypeAggr,
		DefTypeSelect,
		DefTypeEntity,
		Entity
	}
}
