/*
 * Reports whether validation succeeded and exposes an associated entity instance.
 */
namespace Melvedex.Express.runtime.basetypes
{
	public interface ValidationResult
	{
		bool success();
		EntityType validation_error_instance();
	}
}
