/*
 * Drives the whole conversion from the command line. Config turns three or four arguments into a
 * Params object that names a schema reader, a generator and five source writers by type. Run
 * builds each of these by reflection through a one-argument constructor and chains them, so the
 * reader's Schema feeds the generator and the generator's Module feeds every writer. Files from
 * the writers picked for compilation are then built into one library named after the module.
 */
namespace Melvedex.Express
{
	using System;
	using System.Reflection;
	using System.Text;
	using Melvedex.Express.express;
	using Melvedex.Express.oo;
	using Melvedex.Express.oo.model;
	using Melvedex.Express.runtime.impl;
	using Melvedex.Express.sourcegen;
	using global::Sharpen;

	public class Converter
	{
		public Converter()
		{
		}

		public virtual void Run(Converter.Params config)
		{
			//create reader, generator and its model
			ConstructorInfo reader_construct = config.readerClass.GetConstructor(new Type[] { typeof(string) });
			Melvedex.Express.express.SchemaReader reader = (Melvedex.Express.express.SchemaReader)reader_construct.Invoke(new object[] { config.readerSource });
			Melvedex.Express.express.model.Schema schema = reader.GetSchema();
			ConstructorInfo gen_construct = config.generatorClass.GetConstructor(new Type[] { typeof(Melvedex.Express.express.model.Schema) });
			Melvedex.Express.oo.Generator generator = (Melvedex.Express.oo.Generator)gen_construct.Invoke(new object[] { schema });
			Melvedex.Express.oo.model.Module module = generator.GetModule();
			bool isJava = GetType().FullName.StartsWith("java");
			AList<string> files = new AList<string>();
			//write sources, collect those to compile
			for (int i = 0; i < config.writerClasses.Length; i++)
			{
				// writerClasses and writerTargets are parallel arrays: writer i writes into
				// writerTargets[i], so both arrays must keep the same length and order.
				ConstructorInfo writer_construct = config.writerClasses[i].GetConstructor(new Type[] { typeof(Melvedex.Express.oo.model.Module) });
				SourceWriter writer = (SourceWriter)writer_construct.Invoke(new object[] { module });
				// A writer's files are compiled when whether its type name contains ".java."
				// equals isJava. For Converter itself isJava is false, so only the four cs writers
				// set up by Config qualify.
				bool compile = writer.GetType().FullName.Contains(".java.") == isJava;
				writer.SetOptions(config.options);
				writer.MakeSources(config.writerTargets[i]);
				if (compile)
				{
					foreach (FilePath file in writer.GetGeneratedFiles())
					{
						files.AddItem(file.GetAbsolutePath());
					}
				}
			}
			if (files.Count > 0)
			{
				// The library path is compileTarget joined with module.name; for example, base
				// folder out and module m give out/m.
				new SrcCompiler().CompileLibrary(Sharpen.Collections.ToArray(files, new string[0]), new FilePath(config.compileTarget, module.name).GetAbsolutePath());
			}
		}

		public virtual Converter.Params Config(string[] args)
		{
			// Only three or four arguments are accepted; any other count throws with the usage
			// text.
			if (args.Length != 3 && args.Length != 4)
			{
				throw new Exception("Usage: Test  xml_input_file  base_out_folder  ifacebased|classbased  [SimplifyDT,ExtJava,ExtModel,ExtProperties,New,NewIfNull,Cast,NoNull,HashedAttributes()]");
			}
			Converter.Params config = new Converter.Params();
			// The option list, given or defaulted, is wrapped in commas and stripped of spaces.
			// For example, "New, Cast" becomes ",New,Cast,", so every option name has a comma on
			// both sides.
			config.options = RemoveBlanks("," + (args.Length > 3 ? args[3] : "ExtModel,ExtProperties,New,NewIfNull,Cast,NoNull") + ",");
			config.readerSource = args[0];
			config.readerClass = Sharpen.Runtime.GetType("Melvedex.Express.express.expxml.SchemaReader");
			// The third argument picks the generator package, e.g. "classbased" loads
			// Melvedex.Express.oo.classbased.Generator.
			config.generatorClass = Sharpen.Runtime.GetType("Melvedex.Express.oo." + args[2] + ".Generator");
			config.writerClasses = new Type[] { Sharpen.Runtime.GetType("Melvedex.Express.sourcegen.java.SourceWriter"), Sharpen.Runtime.GetType("Melvedex.Express.sourcegen.cs.SourceWriterAbstract"), Sharpen.Runtime.GetType("Melvedex.Express.sourcegen.cs.SourceWriterImplAbstractInvalid"), Sharpen.Runtime.GetType("Melvedex.Express.sourcegen.cs.SourceWriterImplAbstractLocalEDM"), Sharpen.Runtime.GetType("Melvedex.Express.sourcegen.cs.SourceWriterImplAbstractNoEDM") };
			FilePath javaDir = new FilePath(args[1], "java");
			FilePath csDir = new FilePath(args[1], "cs");
			// The targets under args[1] are java, cs, cs/dummy, cs/impl and cs/noedm, in the same
			// order as the writers above.
			config.writerTargets = new string[] { javaDir.GetAbsolutePath(), csDir.GetAbsolutePath(), new FilePath(csDir, "dummy").GetAbsolutePath(), new FilePath(csDir, "impl").GetAbsolutePath(), new FilePath(csDir, "noedm").GetAbsolutePath() };
			config.compileTarget = new FilePath(args[1]).GetAbsolutePath();
			return config;
		}

		/// <summary>
		/// Copies every character except the plain space; tabs and other whitespace are kept.
		/// </summary>
		private static string RemoveBlanks(string s)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] != ' ')
				{
					sb.Append(s[i]);
				}
			}
			return sb.ToString();
		}

		public class Params
		{
			public string options;

			public string readerSource;

			public Type readerClass;

			public Type generatorClass;

			public Type[] writerClasses;

			public string[] writerTargets;

			public string compileTarget;

			public Params()
			{
			}
		}
	}
}
