/*
 * Builds a model of the ROOMS schema in memory with one building and two rooms, then writes it to
 * a STEP file in the temp folder. It reads that file into a second, empty model, prints each room
 * with its building and area, and prints whether the copy validates.
 */
using System;
using System.Linq;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.schemas.ROOMS;
using Melvedex.Express.schemas.ROOMS.extensions.model;

// Opens an in-memory model of the ROOMS schema, fills it, writes it as STEP, reads it back and validates it.
public static class Example
{
	public static void Main()
	{
		ROOMS model = (ROOMS)ModelType.getModelFactory("noedm").getModelInstance(typeof(ROOMS), null);
		Building home = model.newBuilding(Name: "Home");
		model.newRoom(Name: "Kitchen", Area: 12.5, InBuilding: home);
		model.newRoom(Name: "Hall", Area: 4.0, InBuilding: home);
		Console.WriteLine("Created " + model.selectInstances<EntityType>().Count() + " entities");

		string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rooms.stp");
		model.ExportSTEP(file, false, false);
		// The copy starts empty, so everything it lists below comes from the file.
		ROOMS copy = (ROOMS)ModelType.getModelFactory("noedm").getModelInstance(typeof(ROOMS), null);
		Console.WriteLine("Imported " + copy.ImportSTEP(file, false, false) + " entities from " + file);
		foreach (Room room in copy.selectInstances<Room>())
		{
			Console.WriteLine(room.Name + " of " + room.InBuilding.Name + ": " + room.Area + " m2");
		}
		Console.WriteLine("Valid: " + copy.Validate(false).success());
	}
}
