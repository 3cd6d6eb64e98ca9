/*
 * Exercises IFC helpers and two STEP readers on in-memory models. It covers the GUID and
 * owner-history auto setters that hook into entity creation, a deserializer that only prints
 * totals of what it reads, and one that writes documentation text as CSV rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.runtime.impl;
using Melvedex.Express.schemas.IFC2X3;
using Melvedex.Express.schemas.SHOP;
using Xunit;

namespace Melvedex.Express.Tests
{
	public class IfcAndStepToolsTests
	{
		[Fact]
		public void AutoSettersFillGlobalIdAndOwnerHistory()
		{
			IFC2X3 model = (IFC2X3)ModelType.getModelFactory("noedm").getModelInstance(typeof(IFC2X3), null);
			IfcOwnerHistory history = model.create<IfcOwnerHistory>();
			// The history exists before the setters are registered; each wall created afterwards
			// gets a generated GlobalId and this history.
			model.useIfcGUIDAutoSetter();
			model.useIfcOwnerHistoryAutoSetter(history);
			IfcWall first = model.create<IfcWall>();
			IfcWall second = model.create<IfcWall>();
			// The pattern is the 22-character IFC compressed GUID form: a first character from 0
			// to 3, then digits, letters, underscore or dollar.
			Assert.Matches("^[0-3][0-9A-Za-z_$]{21}$", first.GlobalId.Value);
			Assert.NotEqual(first.GlobalId.Value, second.GlobalId.Value);
			Assert.Same(history, first.OwnerHistory);
			// Registering the GUID setter a second time must not add a duplicate to the
			// OnEntityCreate option list.
			model.useIfcGUIDAutoSetter();
			Assert.Equal(1, ((System.Collections.IList)model.getOption(ModelType.Option_OnEntityCreate)).Cast<object>().Count(o => o is IfcGUIDAutoSetter));
		}

		[Fact]
		public void NullDeserializerCountsWithoutAModel()
		{
			SHOP model = ModelTests.NewModel();
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				using (Stream file = File.OpenRead("data/doc.stp"))
				{
					// deserialize returns 0 here and prints its totals to the console, which is
					// why output is redirected; nothing is added to the model.
					Assert.Equal(0, new NullSTEPDeserializer(model, false).deserialize(file));
				}
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.Contains("totals : _e=3, _d=1, _c=1, _n=13, _r=1, _v=2, _s=5", output.ToString());
			Assert.Empty(model.selectInstances<EntityType>());
		}

		[Fact]
		public void DocDeserializerWritesEntitiesAsCsv()
		{
			MemoryStream csv = new MemoryStream();
			// Rows are gathered during deserialize and reach the stream only when write is called.
			IFCDOCSTEPDeserializer doc = new IFCDOCSTEPDeserializer(ModelTests.NewModel(), csv);
			using (Stream file = File.OpenRead("data/doc.stp"))
			{
				Assert.Equal(1, doc.deserialize(file));
			}
			doc.write();
			// Each row holds the type name, the attribute name (empty for the entity itself) and
			// the description, ending in \n.
			Assert.Equal("IfcWall,,A wall\nIfcWall,Width,<P>Wall width</P><P>in metres</P>\n", Encoding.UTF8.GetString(csv.ToArray()));
		}
	}
}
