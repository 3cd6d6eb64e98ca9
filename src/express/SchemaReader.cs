/*
 * Abstract source of a Schema, which Converter builds from one string.
 */
namespace Melvedex.Express.express
{
	using Melvedex.Express.express.model;
	using global::Sharpen;

	public abstract class SchemaReader
	{
		public abstract Melvedex.Express.express.model.Schema GetSchema();
	}
}
