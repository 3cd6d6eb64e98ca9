/*
 * Holds a facade class name and a library name, and builds its Module lazily. GetModule calls
 * translate while module is still null, then returns whatever module holds.
 */
namespace Melvedex.Express.oo
{
	using Melvedex.Express.oo.model;
	using Melvedex.Express.runtime.impl;
	using Sharpen;

	/// <summary>Read model in libSRL.xml/EntityInfo.xml file.</summary>
	/// <remarks>Read model in libSRL.xml/EntityInfo.xml file.</remarks>
	public abstract class ModelReader
	{
		protected Module module;

		protected string schemaFacadeClass;

		protected string schemaLib;

		public ModelReader(string schemaFacadeClass, string schemaLib)
		{
			this.schemaFacadeClass = schemaFacadeClass;
			this.schemaLib = schemaLib;
		}

		protected void translate()
		{
		}

		public Module GetModule()
		{
			if (module == null)
			{
				translate();
			}
			return module;
		}
	}
}
