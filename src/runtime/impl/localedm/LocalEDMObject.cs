/*
 * Declares objects that report a long identifier and a schema Type.
 */
using System;

namespace Melvedex.Express.runtime.impl.localedm
{
	public interface LocalEDMObject
	{
		long __getId();
		Type __getSchemaType();
	}
}
