namespace Melvedex.Express.runtime.impl
{
	/// <summary>
	/// Marks the shared default aggregates that stand in for an unset attribute.
	/// </summary>
	public interface DefaultObject
	{
	}
}
