/*
 * Extends LocalEDMObject with one settable __option property of type object.
 */
namespace Melvedex.Express.runtime.impl.localedm
{
	public interface LocalEDMModel: LocalEDMObject
	{
		object __option { get; set; }
	}
}
