/*
 * Declares objects that return untyped data and a schema Type.
 */
using System;

namespace Melvedex.Express.runtime.impl.noedm
{
	public interface NoEDMObject
	{
		object __getData();
		Type __getSchemaType();
	}
}
