/*
 * Contract for entity instances: a lookup key and their facade type.
 */
using System;
namespace Melvedex.Express.runtime.basetypes
{
	public interface EntityType
	{
		object getEntityKey();
		Type getFacadeType();
	}
}
