/*
 * Creates model instances by type, either generically or from a runtime Type.
 */
using System;
namespace Melvedex.Express.runtime.basetypes
{
	public interface ModelFactory
	{
		T getModelInstance<T>(object[] _params) where T : ModelType;
		ModelType getModelInstance(Type type, object[] _params);
	}
}
