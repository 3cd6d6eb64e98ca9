/*
 * Wraps an externally loaded SimpleAPI class behind a typed facade, found by reflection so the
 * wrapper builds without a compile-time reference to it. The factory resolves the type once into a
 * shared static and then builds one remote instance per call. Each public method forwards to a
 * delegate bound to that instance.
 */
using System;
using System.Linq;
using System.Reflection;
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl.localedm
{
    public class EdmConnectAPI
    {
        // Constructor is hidden from public access. Must use getEdmConnectAPIImpl to create an instance.
        protected EdmConnectAPI() { }

        public static EdmConnectAPI getEdmConnectAPIImpl(String host, int port, String user, String group, String password)
        {
            // The type lookup runs only while the shared cache is empty; later calls skip it and
            // only build a new connection.
            if (EdmConnectAPI._edmconnect == null)
            {
                // Not retrieved assembly properly from static scope

                Assembly a = null;
                try
                {
                    // First, attempt to use the already-loaded assembly
                    Type apiType = System.Type.GetType("com.epm.edmconnect.SimpleAPI");
                    if (apiType != null) a = apiType.Assembly;

                    // Second, load the dll locally
                    if (a == null) a = Assembly.LoadFrom("edmconnect.dll");

                    // Passing true makes a missing type throw instead of returning null, so the
                    // failure reaches the catch below.
                    EdmConnectAPI._edmconnect = a.GetType("com.epm.edmconnect.SimpleAPI", true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("EDMWrapper failed to load edmConnect: " + e.ToString());
                    // Rethrowing leaves the cache null, so the next factory call tries the whole
                    // lookup again.
                    throw;
                }
            }

            // Picks the constructor taking (string, int, string, string, string) in that order,
            // matching host, port, user, group, password.
            ConstructorInfo ser = _edmconnect.GetConstructor(new Type[] { typeof(String), typeof(Int32), typeof(String), typeof(String), typeof(String) });
            Object serInst = ser.Invoke(new Object[] { host, port, user, group, password });
            // All six delegates are bound to the same serInst, so every call on the returned
            // wrapper goes to that one remote object.
            return new EdmConnectAPI()
            {
                _CloseT = (CloseT)System.Delegate.CreateDelegate(typeof(CloseT), serInst, _edmconnect.GetMethod("Close")),
                _RemoteWriteStepFileT = (RemoteWriteStepFileT)System.Delegate.CreateDelegate(typeof(RemoteWriteStepFileT), serInst, _edmconnect.GetMethod("RemoteWriteStepFile")),
                _RemoteReadStepFileT = (RemoteReadStepFileT)System.Delegate.CreateDelegate(typeof(RemoteReadStepFileT), serInst, _edmconnect.GetMethod("RemoteReadStepFile")),
                _RemoteWriteXmlFileT = (RemoteWriteXmlFileT)System.Delegate.CreateDelegate(typeof(RemoteWriteXmlFileT), serInst, _edmconnect.GetMethod("RemoteWriteXmlFile")),
                _RemoteReadXmlFileT = (RemoteReadXmlFileT)System.Delegate.CreateDelegate(typeof(RemoteReadXmlFileT), serInst, _edmconnect.GetMethod("RemoteReadXmlFile")),
                _RemoteStringQueryT = (RemoteStringQueryT)System.Delegate.CreateDelegate(typeof(RemoteStringQueryT), serInst, _edmconnect.GetMethod("RemoteStringQuery")),
            };

        }

        //--- Closes connection to EDM. ---
        public void Close()
        {
            _CloseT();
        }

        public int RemoteWriteStepFile(String rep, String model, String schema, int realPrecision, String fileName, Int64 options)
        {
            return _RemoteWriteStepFileT(rep, model, schema, realPrecision, fileName, options);
        }

        public int RemoteReadStepFile(String rep, String model, String schema, String fileName, Int64 options)
        {
            return _RemoteReadStepFileT(rep, model, schema, fileName, options);
        }

        public int RemoteWriteXmlFile(String rep, String model, String schema, int realPrecision, String fileName, Int64 options)
        {
            return _RemoteWriteXmlFileT(rep, model, schema, realPrecision, fileName, options);
        }

        public int RemoteReadXmlFile(String rep, String model, String schema, String fileName, Int64 options)
        {
            return _RemoteReadXmlFileT(rep, model, schema, fileName, options);
        }

        public string RemoteStringQuery(String rep, String model, String qSchema, String qFunc, String arg1)
        {
            return _RemoteStringQueryT(rep, model, qSchema, qFunc, arg1);
        }

        /// <summary>
        /// Static, so it is shared by every wrapper and set by the first successful lookup.
        /// </summary>
        protected static Type _edmconnect;

        /// <summary>
        /// These signatures must match the remote methods exactly, or CreateDelegate throws while
        /// the factory is building the wrapper.
        /// </summary>
        protected delegate void CloseT();
        protected delegate int RemoteWriteStepFileT(String rep, String model, String schema, int realPrecision, String fileName, Int64 options);
        protected delegate int RemoteReadStepFileT(String rep, String model, String schema, String fileName, Int64 options);
        protected delegate int RemoteWriteXmlFileT(String rep, String model, String schema, int realPrecision, String fileName, Int64 options);
        protected delegate int RemoteReadXmlFileT(String rep, String model, String schema, String fileName, Int64 options);
        protected delegate String RemoteStringQueryT(String rep, String model, String qSchema, String qFunc, String arg1);

        /// <summary>
        /// Assigned only in the factory's object initializer.
        /// </summary>
        protected CloseT _CloseT;
        protected RemoteWriteStepFileT _RemoteWriteStepFileT;
        protected RemoteReadStepFileT _RemoteReadStepFileT;
        protected RemoteWriteXmlFileT _RemoteWriteXmlFileT;
        protected RemoteReadXmlFileT _RemoteReadXmlFileT;
        protected RemoteStringQueryT _RemoteStringQueryT;
    }
}
