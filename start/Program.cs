using System;

namespace Melvedex.Express
{
	/// <summary>
	/// The Converter's start: Test xml_input_file base_out_folder generator [options].
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			Converter converter = new Converter();
			try
			{
				converter.Run(converter.Config(args));
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				return 1;
			}
		}
	}
}
