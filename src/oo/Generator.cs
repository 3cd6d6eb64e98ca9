/*
 * Abstract base that holds a Schema; Converter builds subclasses reflectively and asks each for
 * its Module.
 */
namespace Melvedex.Express.oo
{
	using Melvedex.Express.express.model;
	using Melvedex.Express.oo.model;
	using global::Sharpen;

	public abstract class Generator
	{
		protected internal Schema schema;

		public Generator(Schema schema)
		{
			this.schema = schema;
		}

		public abstract Module GetModule();
	}
}
