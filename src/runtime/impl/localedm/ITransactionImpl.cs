/*
 * Routes model-list transaction steps to ModelFactoryImpl: start, commit and rollback pass the
 * list straight through, while prepare has an empty body, so nothing runs between start and
 * commit.
 */
using Melvedex.Express.runtime.basetypes;
using System.Collections;
using System.Collections.Generic;

namespace Melvedex.Express.runtime.impl.localedm
{
    public class ITransactionImpl : ModelType.ITransaction
    {
        public void start(IList<ModelType> models)
        {
            ModelFactoryImpl.start(models);
        }
        public void prepare(IList<ModelType> models)
        {
        }
        public void commit(IList<ModelType> models)
        {
            ModelFactoryImpl.commit(models);
        }
        public void rollback(IList<ModelType> models)
        {
            ModelFactoryImpl.rollback(models);
        }
    }
}
