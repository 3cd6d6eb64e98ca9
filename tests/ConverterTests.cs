/*
 * Drives the Converter end to end on data/SHOP.xml. Each run writes Java and C# sources into a
 * fresh temporary folder and compiles SHOP.dll there; the tests then load that assembly from its
 * bytes and inspect the generated types by reflection. Run builds the argument list, passes it
 * through Config and then runs the converter. The fully optioned build is made once through two
 * Lazy fields and shared with LocalEdmTests. Test parallelization is switched off for the whole
 * assembly.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melvedex.Express.Tests
{
	public class ConverterTests
	{
		static string Run(params string[] generatorAndOptions)
		{
			string outDir = Path.Combine(Path.GetTempPath(), "conv_" + Guid.NewGuid().ToString("N"));
			// Each call gets its own GUID-named folder, so runs never share output. The caller's
			// strings follow the two fixed arguments: Run("ifacebased", "ExtModel") gives {
			// "data/SHOP.xml", outDir, "ifacebased", "ExtModel" }.
			string[] args = new string[2 + generatorAndOptions.Length];
			args[0] = "data/SHOP.xml";
			args[1] = outDir;
			generatorAndOptions.CopyTo(args, 2);
			Converter converter = new Converter();
			converter.Run(converter.Config(args));
			return outDir;
		}

		static Assembly Library(string outDir)
		{
			// The compiled library is looked for in the output folder, named after the schema.
			return Assembly.Load(File.ReadAllBytes(Path.Combine(outDir, "SHOP.dll")));
		}

		/// <summary>
		/// All options travel as one comma-separated argument. OptionsChangeTheGeneratedMembers
		/// compares this build with one made with ExtModel alone.
		/// </summary>
		static readonly Lazy<string> SimplifiedDir = new Lazy<string>(() => Run("ifacebased", "SimplifyDT,ExtJava,ExtModel,ExtProperties,New,NewIfNull,Cast,NoNull,HashAttributes(Product.Code)"));

		/// <summary>
		/// Lazy limits the expensive generate-and-compile step to one run per test process, however
		/// many tests here or in LocalEdmTests ask for it.
		/// </summary>
		internal static readonly Lazy<Assembly> Simplified = new Lazy<Assembly>(() => Library(SimplifiedDir.Value));

		[Theory]
		[InlineData("ifacebased")]
		[InlineData("abstractbased")]
		public void WritesSourcesAndCompilesTheLibrary(string generator)
		{
			string outDir = Run(generator);
			Assert.True(File.Exists(Path.Combine(outDir, "java", "Product.java")));
			foreach (string folder in new[] { "dummy", "impl", "noedm" })
			{
				Assert.True(File.Exists(Path.Combine(outDir, "cs", folder, "Product_Impl.cs")));
			}
			Assembly library = Library(outDir);
			Type product = library.GetType("Melvedex.Express.schemas.SHOP.Product");
			// Only the generator argument differs between the two cases: ifacebased makes Product
			// an interface, and abstractbased makes it an abstract class.
			Assert.Equal(generator == "ifacebased", product.IsInterface);
			Assert.Equal(generator == "abstractbased", product.IsAbstract && product.IsClass);
			// A select based on another select extends it; a list of lists nests its element type.
			Assert.Equal(library.GetType("Melvedex.Express.schemas.SHOP.Measure"), library.GetType("Melvedex.Express.schemas.SHOP.Dimension").GetInterfaces()[0]);
			// GetGenericArguments()[1] is the second type argument of Matrix's base type; for a
			// list of lists it must itself be the generic ListType`1.
			Assert.Equal("ListType`1", library.GetType("Melvedex.Express.schemas.SHOP.Matrix").BaseType.GetGenericArguments()[1].Name);
		}

		[Fact]
		public void TranslatesADefinedTypeBasedOnAnEntity()
		{
			string file = Path.Combine(Path.GetTempPath(), "STORE_" + Guid.NewGuid().ToString("N") + ".xml");
			File.WriteAllText(file, "<express><schema name=\"STORE\"><type name=\"Store\"><typename name=\"Shop\"/></type><entity name=\"Shop\"/></schema></express>");
			// Reads the schema XML directly and runs only the ifacebased model generator, without
			// writing or compiling anything.
			oo.model.Module module = new oo.ifacebased.Generator(new express.expxml.SchemaReader(file).GetSchema()).GetModule();
			// A defined type whose underlying type names an entity becomes a type that extends
			// that entity.
			Assert.Equal("Shop", ((oo.model.IfaceOrCls)module.typesByName["Store"]).extend[0].name);
		}

		[Fact]
		public void OptionsChangeTheGeneratedMembers()
		{
			Assembly plain = Library(Run("ifacebased", "ExtModel"));
			Assembly all = Simplified.Value;
			Assert.Null(plain.GetType("Melvedex.Express.schemas.SHOP.SHOP").GetMethod("selectProductByCode"));
			Assert.NotNull(all.GetType("Melvedex.Express.schemas.SHOP.SHOP").GetMethod("selectProductByCode"));
			Assert.Contains("selectInstancesByHashAttribute(Product.class, \"Code\", value)", File.ReadAllText(Path.Combine(SimplifiedDir.Value, "java", "SHOP.java")));
			// With ExtModel alone, Price keeps its own generated type; the simplified build turns
			// it into double?.
			Assert.Equal("Price", plain.GetType("Melvedex.Express.schemas.SHOP.Product").GetProperty("Price").PropertyType.Name);
			Assert.Equal(typeof(double?), all.GetType("Melvedex.Express.schemas.SHOP.Product").GetProperty("Price").PropertyType);
			string properties = "Melvedex.Express.schemas.SHOP.extensions.properties.SHOP_ExtensionsProperties";
			Assert.NotNull(all.GetType(properties).GetMethod("Tags_noNull"));
			Assert.Null(plain.GetType(properties).GetMethod("Tags_noNull"));
		}

		[Fact]
		public void WrongArgumentCountGivesTheUsage()
		{
			string outDir = Path.Combine(Path.GetTempPath(), "conv_" + Guid.NewGuid().ToString("N"));
			// Two arguments without a generator must be rejected by Config, and this must happen
			// before any output folder is created.
			Exception e = Assert.ThrowsAny<Exception>(() => new Converter().Config(new[] { "data/SHOP.xml", outDir }));
			Assert.StartsWith("Usage: Test  xml_input_file  base_out_folder", e.Message);
			Assert.False(Directory.Exists(outDir));
		}
	}
}
