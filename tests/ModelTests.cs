/*
 * Tests the generated SHOP model API on the noedm, localedm and remote factories. It also holds
 * the helpers LocalEdmTests reuses: NewModel, Fill, AssertFilled and TempFile. Fill builds one
 * shop and two products, giving P1 a value of each attribute kind. AssertFilled then reads those
 * values back after a copy, an import or a file round trip. The static constructor sets
 * EDMINET_SCHEMAS to the data folder before any model is made.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.schemas.SHOP;
using Melvedex.Express.schemas.SHOP.extensions.model;
using Melvedex.Express.schemas.SHOP.extensions.properties;
using Xunit;

namespace Melvedex.Express.Tests
{
	public class ModelTests
	{
		static ModelTests()
		{
			// Set here so it takes effect before the first model is created through NewModel,
			// including calls from other test classes.
			Environment.SetEnvironmentVariable("EDMINET_SCHEMAS", "data");
		}

		internal static SHOP NewModel(string impl = "noedm")
		{
			return (SHOP)NewModel(typeof(SHOP), impl);
		}

		internal static ModelType NewModel(Type schema, string impl)
		{
			string model = Guid.NewGuid().ToString("N");
			// localedm takes a repository and a GUID model name, so runs never meet each other's
			// data. remote puts a connection string in front of these two. Any other
			// implementation gets null.
			object[] parameters = impl == "localedm" ? new object[] { "TestRepository", model }
				: impl == "remote" ? new object[] { "localhost:4000/user/group/password", "TestRepository", model } : null;
			// remote has no factory of its own: it uses localedm and differs only by the
			// three-element parameter array.
			return (ModelType)ModelType.getModelFactory(impl == "remote" ? "localedm" : impl).getModelInstance(schema, parameters);
		}

		/// <summary>
		/// Creates three entities: the shop Corner, P1 owned and kept by it, and P2 as P1's only
		/// alternative. Values cover a labelled size, a select holding an entity, an integer, a
		/// logical, lists, a nested list, an indexed array, a wrapped list and an entity list.
		/// </summary>
		internal static Product Fill(SHOP model)
		{
			Shop shop = model.newShop(Name: "Corner", Open: true);
			Product p = model.newProduct(Code: "P1", Price: 2.5, Colour: ColourEnum.GREEN, Owner: shop);
			p.Size = new Label("large");
			p.Keeper = shop;
			p.Count = 4;
			p.Fresh = LogicalType.UNKNOWN;
			// The _new accessors create the aggregate, so the next line can add to Tags directly.
			p.Tags_new().add("a");
			p.Tags.add("b");
			var row = p.Grid_new().add_new();
			row.add(7);
			row.add(8);
			var corners = p.Corners_new();
			// Corners is an array, so its elements are set by index; ArraysRefuseAppends shows
			// that add is refused.
			corners.setByIndex(0, 0.5);
			corners.setByIndex(1, 1.5);
			p.Codes_new().add(3);
			p.Shape_new().Value.add(0.5);
			p.Alternatives_new().add(model.newProduct(Code: "P2", Price: 1.0, Colour: ColourEnum.RED));
			return p;
		}

		internal static void AssertFilled(SHOP model, bool grid = true)
		{
			// P1 is selected by Code because P2 is also a Product.
			Product p = model.selectInstances<Product>().Single(x => x.Code == "P1");
			Assert.Equal(2.5, p.Price.Value);
			Assert.Equal(ColourEnum.GREEN, p.Colour.Value);
			Assert.Equal("large", ((Label)p.Size).Value);
			Assert.Equal("Corner", ((Shop)p.Keeper).Name.Value);
			Assert.Equal(4L, p.Count);
			Assert.Equal(LogicalType.UNKNOWN, p.Fresh);
			Assert.Equal(new[] { "a", "b" }, p.Tags.ToArray());
			// grid is false for XML round trips, which clear Grid beforehand.
			if (grid) Assert.Equal(new long[] { 7, 8 }, p.Grid.getFirst().ToArray());
			Assert.Equal(new double?[] { 0.5, 1.5 }, new[] { p.Corners.getByIndex(0), p.Corners.getByIndex(1) });
			Assert.Equal(new long[] { 3 }, p.Codes.ToArray());
			Assert.Equal(new[] { 0.5 }, p.Shape.Value.ToArray());
			// Owner.Products is the inverse of Owner, so after any copy it must hold exactly P1.
			Assert.Equal(p, p.Owner.Products.Single());
			Assert.True(p.Owner.Open);
			Assert.Equal("P2", p.Alternatives.Single().Code);
		}

		[Theory]
		[InlineData("noedm")]
		[InlineData("localedm")]
		[InlineData("remote")]
		public void CreatesSetsAndReadsEveryKindOfValue(string impl)
		{
			SHOP model = NewModel(impl);
			Fill(model);
			AssertFilled(model);
		}

		[Fact]
		public void BuildsLazyInversesWhenRead()
		{
			SHOP model = NewModel();
			// The option is set before any instance exists, so AssertFilled's read of
			// Owner.Products goes through the lazy path.
			model.setOption(ModelType.Option_LazyInverses, true);
			Fill(model);
			AssertFilled(model);
			Assert.Equal(true, model.getOption(ModelType.Option_LazyInverses));
		}

		[Theory]
		[InlineData("noedm")]
		[InlineData("localedm")]
		[InlineData("remote")]
		public void SelectsLooksUpAndDeletes(string impl)
		{
			SHOP model = NewModel(impl);
			Product p = Fill(model);
			// Fill makes no plain Party, so the single match with true comes from a subtype, and
			// false finds none.
			Assert.Single(model.selectInstances<Party>(true));
			Assert.Empty(model.selectInstances<Party>(false));
			Assert.Equal(p, model.selectProductByCode("P1"));
			Assert.Null(model.selectProductByCode("none"));
			Assert.Equal(p, model.findInstanceByKey(p.getEntityKey()));
			// Deleting a referenced instance clears references to it: Owner becomes null, the
			// Alternatives list drops the entry, and the array slot turns null while the array
			// keeps two slots.
			model.delete(p.Owner);
			Assert.Null(p.Owner);
			model.delete(p.Alternatives.Single());
			Assert.Empty(p.Alternatives);
			p.Pair_new().setByIndex(1, model.newProduct(Code: "Q"));
			model.delete(p.Pair.getByIndex(1));
			Assert.Equal(new Product[] { null, null }, new[] { p.Pair.getByIndex(0), p.Pair.getByIndex(1) });
			// Q and P2 are deleted, so only P1 remains.
			Assert.Single(model.selectInstances<Product>());
			model.deleteAll();
			Assert.Empty(model.selectInstances<EntityType>());
		}

		internal static string TempFile(string ext)
		{
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
		}

		[Theory]
		[InlineData(false, false)]
		[InlineData(true, true)]
		[InlineData(true, false)]
		public void ExportsAndImportsStep(bool zipped, bool rawCompressed)
		{
			SHOP model = NewModel();
			Fill(model);
			// 200000 apostrophes test long-string escaping, since STEP doubles each quote inside a
			// string.
			string quotes = new string('\'', 200000);
			model.newProduct(Code: quotes);
			// The attribute list is untyped and is checked back as a string and a long.
			model.newuser_defined_entity(Name: "NOTE", Attributes: new object[] { "x", 2L });
			string file = TempFile(".stp");
			model.ExportSTEP(file, zipped, rawCompressed);
			SHOP back = NewModel();
			// Zipped output without raw compression goes to a .zip beside the given path, with the
			// entry named after the original file; raw-compressed output keeps the given path.
			back.ImportSTEP(zipped && !rawCompressed ? Path.ChangeExtension(file, ".zip") : file, zipped, rawCompressed);
			if (zipped && !rawCompressed)
				using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(Path.ChangeExtension(file, ".zip")))
					Assert.Equal(Path.GetFileName(file), zip[0].Name);
			AssertFilled(back);
			user_defined_entity ude = back.selectInstances<user_defined_entity>().Single();
			Assert.Equal("NOTE", ude.Name);
			Assert.Equal(new object[] { "x", 2L }, ude.Attributes.ToArray());
			Assert.Equal(quotes, back.selectProductByCode(quotes).Code);
		}

		[Theory]
		[InlineData(false, false)]
		[InlineData(true, true)]
		[InlineData(true, false)]
		public void ExportsAndImportsXml(bool zipped, bool rawCompressed)
		{
			SHOP model = NewModel();
			Product p = Fill(model);
			p.Grid = null;
			model.newShop();
			string file = TempFile(".xml");
			model.ExportXML(file, zipped, rawCompressed);
			if (!zipped)
				File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "<ifc:Shop (id=\"i\\d+\") />", "<ifc:Shop $1></ifc:Shop>"));
			SHOP back = NewModel();
			back.ImportXML(zipped && !rawCompressed ? Path.ChangeExtension(file, ".zip") : file, zipped, rawCompressed);
			AssertFilled(back, false);
			// The second, attribute-less shop must survive the rewritten element.
			Assert.Equal(2, back.selectInstances<Shop>().Count());
		}

		[Theory]
		[InlineData("noedm")]
		[InlineData("localedm")]
		[InlineData("remote")]
		public void ValidatesModelsAndInstances(string impl)
		{
			SHOP model = NewModel(impl);
			Product p = Fill(model);
			Assert.True(model.Validate(false).success());
			Product bad = model.newProduct(Code: "P3");
			Assert.True(model.Validate(p, false).success());
			ValidationResult result = model.Validate(bad, true);
			Assert.False(result.success());
			dynamic error = result.validation_error_instance();
			dynamic missing = error.errors.getByIndex(0);
			Assert.Equal(bad, missing.instance);
			// P3 lacks Price and Colour, reported in that order; the error structure is read
			// through dynamic.
			Assert.Equal(new[] { "Price", "Colour" }, ((System.Collections.IEnumerable)missing.attributes).Cast<dynamic>().Select(a => (string)a.name).ToArray());
			// With P3 present, validating the whole model fails.
			Assert.False(model.Validate(true).success());
		}

		[Theory]
		[InlineData("noedm")]
		[InlineData("localedm")]
		[InlineData("remote")]
		public void ImportsModelsAndInstances(string impl)
		{
			SHOP model = NewModel();
			Product p = Fill(model);
			SHOP copy = NewModel(impl);
			// Importing a whole model returns a positive count. Importing one instance returns its
			// new copy, with the referenced shop and the tags copied along.
			Assert.True(copy.Import(model) > 0);
			AssertFilled(copy);
			SHOP single = NewModel(impl);
			Product q = (Product)single.Import(p);
			Assert.NotSame(p, q);
			Assert.Equal("Corner", q.Owner.Name.Value);
			Assert.Equal(new[] { "a", "b" }, q.Tags.ToArray());
		}

		[Fact]
		public void ImportRefusesBrokenFiles()
		{
			SHOP model = NewModel();
			// A STEP file with an undefined reference throws, but an XML file that is not model
			// data, such as the schema itself, gives -1.
			Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => model.ImportSTEP("data/undefined.stp", false, false));
			Assert.Equal(-1, model.ImportXML("data/SHOP.xml", false, false));
		}

		[Theory]
		[InlineData("noedm")]
		[InlineData("localedm")]
		public void ArraysRefuseAppends(string impl)
		{
			Product p = NewModel(impl).newProduct(Code: "A");
			// Corners_new returns a fixed-size array whose add throws with this message.
			Assert.Equal("Can't add to Array", Assert.ThrowsAny<Exception>(() => p.Corners_new().add(1.0)).Message);
		}

		[Fact]
		public void CommitsTransactionsAndRefusesRollback()
		{
			SHOP model = NewModel();
			var t = ModelType.Transaction.startTransaction(new ModelType[] { model });
			// A model can be in only one transaction at a time, and committing twice fails with
			// Not started.
			Assert.Equal("Already started", Assert.ThrowsAny<Exception>(() => ModelType.Transaction.startTransaction(new ModelType[] { model })).Message);
			Fill(model);
			t.commitTransaction();
			Assert.Equal("Not started", Assert.ThrowsAny<Exception>(() => t.commitTransaction()).Message);
			// Both products made by Fill survive the commit.
			Assert.Equal(2, model.selectInstances<Product>().Count());
			t = ModelType.Transaction.startTransaction(new ModelType[] { model });
			// On noedm, rollback is not implemented and throws.
			Assert.Equal("Not implemented", Assert.ThrowsAny<Exception>(() => t.rollbackTransaction()).Message);
		}

		[Fact]
		public void DummiesRefuseEveryWrite()
		{
			// A dummy instance reads back null and throws NoWriteException on any write.
			Product dummy = (Product)ModelType.createDummy(typeof(SHOP), typeof(Product));
			Assert.Null(dummy.Code);
			Assert.Throws<NoWriteException>(() => dummy.Code = "x");
			Product p = NewModel().newProduct(Code: "P");
			// Tags is unset here, so Tags_noNull returns a list whose add throws instead of
			// returning null.
			Assert.Throws<NoWriteException>(() => p.Tags_noNull().add("x"));
			SHOP invalid = NewModel("invalid");
			// A model from the invalid factory throws NoWriteException when a product is created
			// or written.
			Assert.Throws<NoWriteException>(() => invalid.newProduct(Code: "x").Code = "y");
		}
	}
}
