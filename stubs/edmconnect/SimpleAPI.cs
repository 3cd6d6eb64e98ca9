// Stand-in for the EDM server's client library (edmconnect.dll): it plays the remote server inside this process and
// opens no network connection. Queries go to the server side of the project's own protocol, EdmWrapper.unwrapCall,
// over the EDM engine stand-in; the Remote*File calls run the engine's file functions through the project's EdmImpl.
using System;
using Melvedex.Express.runtime.impl.localedm;

namespace com.epm.edmconnect
{
	public class SimpleAPI
	{
		private EdmWrapper server = new EdmWrapper(EdmImpl.getEdmImpl());

		public SimpleAPI(string host, int port, string user, string group, string password)
		{
		}

		public void Close()
		{
			server = null;
		}

		public string RemoteStringQuery(string rep, string model, string qSchema, string qFunc, string arg1)
		{
			if (qFunc != "APIWrapperPlugin_Wrapper_Query")
			{
				throw new NotSupportedException("Query function " + qFunc);
			}
			return server.unwrapCall(arg1);
		}

		public int RemoteWriteStepFile(string rep, string model, string schema, int realPrecision, string fileName, long options)
		{
			long warnings = 0, errors = 0;
			server.WriteStepFile(rep, null, model, fileName, null, null, options, realPrecision, ref warnings, ref errors);
			return (int)errors;
		}

		public int RemoteReadStepFile(string rep, string model, string schema, string fileName, long options)
		{
			server.ReadStepFile(fileName, null, null, rep, null, model, schema, null, 0, options);
			return 0;
		}

		public int RemoteWriteXmlFile(string rep, string model, string schema, int realPrecision, string fileName, long options)
		{
			long warnings = 0, errors = 0;
			server.WriteXMLFile(rep, model, null, null, null, fileName, null, (ulong)options, ref warnings, ref errors);
			return (int)errors;
		}

		public int RemoteReadXmlFile(string rep, string model, string schema, string fileName, long options)
		{
			long warnings = 0, errors = 0;
			server.ReadXMLFile(fileName, null, rep, model, null, null, schema, (ulong)options, ref warnings, ref errors);
			return (int)errors;
		}
	}
}
