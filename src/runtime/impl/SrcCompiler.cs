/*
 * Compiles C# source files with CodeDom into a library DLL on disk, referencing System,
 * System.Core and the assembly containing this class, and throws with every reported diagnostic
 * when compilation fails.
 */
namespace Melvedex.Express.runtime.impl
{
    using System;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;
    using System.IO;

    public class SrcCompiler
	{
		public void CompileLibrary(String[] sourceFiles, String targetLib)
		{
			CompilerParameters cp = new CompilerParameters();
			cp.OutputAssembly = targetLib + (targetLib.EndsWith(".dll") ? "" : ".dll");
			cp.GenerateInMemory = false;
			cp.TreatWarningsAsErrors = false;
			cp.GenerateExecutable = false;
			cp.CompilerOptions = "/optimize";

			cp.ReferencedAssemblies.Add("System.dll");
			cp.ReferencedAssemblies.Add("System.Core.dll");
			// That assembly is expected as a .dll file named after it in the application base
			// directory.
			cp.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.GetType().Assembly.GetName().Name + ".dll"));

			IDictionary<String,String> compilerInfo = new Dictionary<String,String>();
			compilerInfo["CompilerVersion"] = "v4.0";

			string previousDirectory = Environment.CurrentDirectory;
			try
			{
				// The process-wide current directory points at the temp path during compilation;
				// finally restores it even when compiling throws.
				Environment.CurrentDirectory = Path.GetTempPath();
				CodeDomProvider cpr = CodeDomProvider.CreateProvider("CSharp", compilerInfo);
				CompilerResults cr = cpr.CompileAssemblyFromFile(cp, sourceFiles);

				if (cr.Errors.HasErrors)
				{
					string errStr = "";

					// cr.Errors also holds warnings, so the message lists them along with the
					// errors.
					for (int ii = 0; ii < cr.Errors.Count; ii++)
					{
						errStr += cr.Errors[ii].ToString() + "\n";
					}
					throw new Exception("Compilation failed: " + errStr);
				}
			}
			finally
			{
				Environment.CurrentDirectory = previousDirectory;
			}
		}
	}
}
