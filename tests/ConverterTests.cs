using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melvedex.Express.Tests
{
	public class ConverterTests
	{
		static string Run(string generator, string options = null)
		{
			string outDir = Path.Combine(Path.GetTempPath(), "conv_" + Guid.NewGuid().ToString("N"));
			Converter converter = new Converter();
			converter.Run(converter.Config(options == null ? new[] { "data/SHOP.xml", outDir, generator } : new[] { "data/SHOP.xml", outDir, generator, options }));
			return outDir;
		}

		[Fact]
		public void IfacebasedWritesSourcesAndCompilesTheLibrary()
		{
			string outDir = Run("ifacebased");
			Assert.True(File.Exists(Path.Combine(outDir, "java", "Product.java")));
			Assert.True(File.Exists(Path.Combine(outDir, "cs", "noedm", "Product_Impl.cs")));
			Type product = Assembly.LoadFile(Path.Combine(outDir, "SHOP.dll")).GetType("Melvedex.Express.schemas.SHOP.Product");
			Assert.True(product.IsInterface);
		}
	}
}
