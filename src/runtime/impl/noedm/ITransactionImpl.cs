/*
 * Implements the model transaction interface: start, prepare and commit return without touching
 * the given models, and rollback throws an exception.
 */
using System;
using System.Collections.Generic;
using Sharpen;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.runtime.impl.noedm;

namespace Melvedex.Express.runtime.impl.noedm
{
	public class ITransactionImpl : ModelType.ITransaction
	{
		public void start(IList<ModelType> models)
		{
		}

		public void prepare(IList<ModelType> models)
		{
		}

		public void commit(IList<ModelType> models)
		{
		}

		public void rollback(IList<ModelType> models)
		{
			throw new Exception("Not implemented");
		}
	}
}
