/*
 * Runs the SHOP model on the localedm engine, opened either directly or through a connection
 * string, alongside the in-memory noedm model. It covers STEP and XML round trips in both
 * directions, enumerations through the simplified compiled library, inverse updates, rollback and
 * commit, and copying values from another model. Models, the shared Fill and the AssertFilled
 * check all come from ModelTests, so every round trip compares the same values.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.schemas.SHOP;
using Melvedex.Express.schemas.SHOP.extensions.model;
using Xunit;

namespace Melvedex.Express.Tests
{
	public class LocalEdmTests
	{
		[Theory]
		[InlineData("localedm")]
		[InlineData("remote")]
		public void ExportsAndImportsThroughTheEngine(string impl)
		{
			SHOP model = ModelTests.NewModel(impl);
			Product p = ModelTests.Fill(model);
			string step = ModelTests.TempFile(".stp");
			// Plain STEP written by the engine is read into an in-memory noedm model; the zipped
			// export is then read back through the same implementation.
			model.ExportSTEP(step, false, false);
			ModelTests.AssertFilled(ReadInto("noedm", m => m.ImportSTEP(step, false, false)));
			model.ExportSTEP(step, true, false);
			ModelTests.AssertFilled(ReadInto(impl, m => m.ImportSTEP(step, true, false)));
			// Engine-backed models refuse zipped export with raw compression, while ModelTests
			// shows that noedm accepts it.
			Assert.ThrowsAny<Exception>(() => model.ExportSTEP(step, true, true));
			// Grid is cleared before the XML legs, and AssertFilled is told to skip it there.
			p.Grid = null;
			string xml = ModelTests.TempFile(".xml");
			model.ExportXML(xml, true, false);
			ModelTests.AssertFilled(ReadInto(impl, m => m.ImportXML(xml, true, false)), false);
			model.ExportXML(xml, false, false);
			ModelTests.AssertFilled(ReadInto("noedm", m => m.ImportXML(xml, false, false)), false);
		}

		[Theory]
		[InlineData("localedm")]
		[InlineData("remote")]
		public void ReadsAndWritesSimplifiedEnumerations(string impl)
		{
			SHOP memory = ModelTests.NewModel();
			memory.newProduct(Code: "E", Colour: ColourEnum.GREEN);
			string step = ModelTests.TempFile(".stp");
			memory.ExportSTEP(step, false, false);
			Type product = ConverterTests.Simplified.Value.GetType("Melvedex.Express.schemas.SHOP.Product");
			// The model comes from the simplified library built by ConverterTests, so its Product
			// type is reached by reflection rather than through the SHOP types used above.
			ModelType model = ModelTests.NewModel(ConverterTests.Simplified.Value.GetType("Melvedex.Express.schemas.SHOP.SHOP"), impl);
			model.ImportSTEP(step, false, false);
			PropertyInfo colour = product.GetProperty("Colour");
			EntityType p = model.selectInstances<EntityType>().Single();
			Assert.Equal("GREEN", colour.GetValue(p).ToString());
			// Colour in that library is a nullable enum, so the new value is parsed against its
			// underlying type.
			colour.SetValue(p, Enum.Parse(Nullable.GetUnderlyingType(colour.PropertyType), "RED"));
			model.ExportSTEP(step, false, false);
			// The written product record shows Code 'E', an unset attribute as $ and the new
			// enumeration value .RED.
			Assert.Contains("'E',$,.RED.,", File.ReadAllText(step));
		}

		[Theory]
		[InlineData("noedm")]
		[InlineData("localedm")]
		[InlineData("remote")]
		public void SettingAnInverseSlotMovesTheReference(string impl)
		{
			SHOP model = ModelTests.NewModel(impl);
			Shop shop = model.newShop(Name: "S", Open: true);
			Product a = model.newProduct(Code: "A", Owner: shop);
			Product b = model.newProduct(Code: "B");
			// Replacing the first element of the inverse set Products rewrites the forward Owner
			// attributes: a loses its owner and b gets the shop.
			shop.Products.setByIndex(0, b);
			Assert.Null(a.Owner);
			Assert.Equal(shop, b.Owner);
		}

		[Fact]
		public void AFailedConnectionIsNotKept()
		{
			// The port is not a number, and both attempts must fail with a FormatException at the
			// root, so the first failed connection does not change the second attempt.
			for (int i = 0; i < 2; i++)
				Assert.IsType<FormatException>(Assert.ThrowsAny<Exception>(() => ModelType.getModelFactory("localedm").getModelInstance(typeof(SHOP), new object[] { "localhost:port/user/group/password", "TestRepository", "M" })).GetBaseException());
		}

		/// <summary>
		/// Each round trip imports into a new, empty model of the given implementation.
		/// </summary>
		static SHOP ReadInto(string impl, Action<SHOP> import)
		{
			SHOP model = ModelTests.NewModel(impl);
			import(model);
			return model;
		}

		[Fact]
		public void RollbackUndoesWhatWasWritten()
		{
			SHOP model = ModelTests.NewModel("localedm");
			Product kept = model.newProduct(Code: "K", Price: 1.0, Colour: ColourEnum.RED);
			// Rollback on localedm undoes both the change to an existing product and the product
			// created inside the transaction.
			var t = ModelType.Transaction.startTransaction(new ModelType[] { model });
			kept.Code = "changed";
			model.newProduct(Code: "N");
			t.rollbackTransaction();
			Assert.Equal("K", model.selectInstances<Product>().Single().Code);
			t = ModelType.Transaction.startTransaction(new ModelType[] { model });
			kept.Code = "committed";
			t.commitTransaction();
			Assert.Equal("committed", kept.Code);
		}

		[Fact]
		public void RemoteModelsRefuseRollback()
		{
			SHOP model = ModelTests.NewModel("remote");
			var t = ModelType.Transaction.startTransaction(new ModelType[] { model });
			model.newProduct(Code: "R");
			// Remote models throw on rollback, and the product written in the transaction stays.
			Assert.Equal("Rollback for remote model not implemened", Assert.ThrowsAny<Exception>(() => t.rollbackTransaction()).Message);
			Assert.Equal("R", model.selectInstances<Product>().Single().Code);
		}

		[Theory]
		[InlineData("localedm")]
		[InlineData("remote")]
		public void ValuesFromAnotherModelAreCopiedIn(string impl)
		{
			SHOP memory = ModelTests.NewModel();
			Shop shop = memory.newShop(Name: "Elsewhere");
			SHOP model = ModelTests.NewModel(impl);
			// The shop belongs to another model, so assigning it copies it in: Owner is a
			// different instance with the same name, and this model holds two entities, the
			// product and the copied shop.
			Product p = model.newProduct(Code: "C", Owner: shop);
			// Tags taken from a product in the other model arrive as copied values, and that
			// product is not added here.
			p.Tags = memory.newProduct(Tags: new[] { "x", "y" }).Tags;
			Assert.Equal("Elsewhere", p.Owner.Name.Value);
			Assert.NotEqual<object>(shop, p.Owner);
			Assert.Equal(2, model.selectInstances<EntityType>().Count());
			Assert.Equal(new[] { "x", "y" }, p.Tags.ToArray());
		}
	}
}
