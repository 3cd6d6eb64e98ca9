/*
 * Caches one schema object of type T per facade type, constructing it on first request through T's
 * (Type, String) constructor.
 */
namespace Melvedex.Express.runtime.impl
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public class SchemaInfoHolder<T>
	{
		private IDictionary<Type, T> schemasByFacade = new Dictionary<Type, T>();

        public T getSchemaType( Type facade )
		{
            T schema;
            if(schemasByFacade.TryGetValue(facade, out schema))
			{
				return schema;
			}
			return default(T);
		}

        public T initOrGetSchemaType( Type facade, String _implStr=null)
		{
			T ret = getSchemaType( facade );
			if(ret == null)
			{
				// T needs a public (Type, String) constructor; _implStr only matters on the first
				// call for a facade.
				schemasByFacade.Add(facade, ret = (T)typeof(T).GetConstructor(new Type[] { typeof(Type), typeof(String) }).Invoke(new object[] {facade, _implStr}));
			}
			return ret;
		}
	}
}
