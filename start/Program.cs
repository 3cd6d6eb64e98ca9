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
			Converter.Params config;
			try
			{
				config = converter.Config(args);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
			converter.Run(config);
			return 0;
		}
	}
}
