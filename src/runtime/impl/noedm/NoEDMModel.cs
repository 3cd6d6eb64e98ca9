namespace Melvedex.Express.runtime.impl.noedm
{
	/// <summary>
	/// A model that holds its data locally; the generated noedm model classes implement it.
	/// </summary>
	public interface NoEDMModel : NoEDMObject
	{
	}
}
