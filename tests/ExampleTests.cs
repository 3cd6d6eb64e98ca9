/*
 * Swaps Console.Out for a StringWriter while Example.Main runs, restoring it in finally even on
 * failure, then checks the printed counts, the computed area and the validation result.
 */
using System;
using System.IO;
using Xunit;

namespace Melvedex.Express.Tests
{
	public class ExampleTests
	{
		[Fact]
		public void ExampleRoundTripsItsModelAndPrintsIt()
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				Example.Main();
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.Contains("Created 3 entities", output.ToString());
			Assert.Contains("Imported 3 entities", output.ToString());
			Assert.Contains("Kitchen of Home: 12.5 m2", output.ToString());
			Assert.Contains("Valid: True", output.ToString());
		}
	}
}
