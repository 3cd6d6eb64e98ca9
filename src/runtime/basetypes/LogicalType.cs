/*
 * Three-valued logic: true, false or unknown.
 */
namespace Melvedex.Express.runtime.basetypes
{
	public enum LogicalType
	{
		TRUE,
		FALSE,
		UNKNOWN
	}
}
