/*
 * Implements the EDM facade calls by routing each one on the top byte of its leading ID. Zero runs
 * the call on the local facade; any other value sends it through wrapCall to the matching remote
 * connection. Outgoing IDs are stripped of that byte, and IDs in the reply are marked with it
 * again so the caller can pass them back later. unwrapCall is the receiving end of the same
 * protocol: it decodes a request, invokes the named facade method on this wrapper by reflection,
 * and encodes the return value and ref results. When OM is set, local reads first switch the model
 * to open mode 0, and local writes run inside a write transaction that is committed at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melvedex.Express.runtime.impl.localedm {

    public partial class EdmWrapper
    {
    //API
    public string unwrapCall(string instr)
    {
        Exception ex = null;
        string func = "";
        object[] inp = outParams(out func, instr, out ex);
              
        object[] outs = null;
        try
        {
            // The method is looked up by name on EdmFacade; an unknown name yields null and an
            // overloaded name throws, and both failures end in the catch below.
            MethodInfo unwrapMethod = typeof(EdmFacade).GetMethod(func);  
            ParameterInfo[] parameters = unwrapMethod.GetParameters();
            object[] callParams = new object[parameters.Length];
            // Arguments fill parameters from the front; parameters the request did not cover stay
            // null, including ref parameters that serve only as outputs.
            if (inp.Length > 0) { Array.Copy(inp, callParams, inp.Length); }

            // The sender cleaned its IDs to top byte 0, so invoking on this wrapper sends them
            // down the local branch of each method, with OM handling applied.
            Object ret = unwrapMethod.Invoke(this, callParams);
            int i = 0;
            // Counts the ref parameters to size the reply.
            foreach (ParameterInfo parameter in parameters) { if (parameter.ParameterType.IsByRef) { i++; } }
            
            // Reply layout is the return value first when the method is not void, then each ref
            // parameter in declared order. For edmiGetAggrOwner this is [result, owner,
            // attribute], which is why its caller reads ret[1] and ret[2].
            int j=0; if (!(unwrapMethod.ReturnType.Equals(typeof(void)))) {j=1;}
            outs = new object[i + j];
            if (j != 0) { outs[0] = ret; }
            
            int p = 0;
            for (int l = 0; l < parameters.Length; l++) { 
                if (parameters[l].ParameterType.IsByRef) { 
                    outs[j + p] = callParams[l]; p++;
                }
            }
            // On success ex is still null, so the results are encoded; any failure above skips
            // this line and is encoded as an exception instead.
            return inParams(func, outs, ex);
        }
        catch (Exception e) { ex = e; }
        //when exception
        return inParams(func, outs, ex);
    }

    //local

    private void openRO(long modelId, long instId)
    {
        // Mode 0 is set on the given model, or on the instance's model when modelId is 0.
        local.ChangeOpenMode(modelId == 0 ? local.GetInstanceModel(instId) : modelId, 0);
    }

    private void startTR(long modelId, long instId)
    {
        // The same model lookup as openRO; the model is switched to mode 1 and a write transaction
        // is started on it alone.
        if (modelId == 0) { modelId = local.GetInstanceModel(instId); }
        local.ChangeOpenMode(modelId, 1);
        local.StartModelsWriteTransaction(new long[] { modelId });
    }

    private void endTR()
    {
        // Commits every open local transaction, not only the one startTR began.
        local.CommitAllTransactions(null);
    }

    //overrided methods: 

        #region edm override

        public void Remove(long aggregateId, long index) {
            // Pattern shared by the overrides below: top byte 0 means local, where OM brackets
            // writes with startTR and endTR; otherwise the cleaned ID goes to remote slot i.
            int i = ID2Idx(aggregateId);
            if (i == 0) {
                if (OM) { startTR(0, aggregateId); }
                local.Remove(aggregateId, index);
                if (OM) { endTR(); } return;
            }

			wrapCall(i, "Remove", new object[] {CleanID(aggregateId), index});
        }

		public void edmiPutAggrByIndex(long aggregateId, long index, object doubleVal, long[] typeList = null)
        {
            int i = ID2Idx(aggregateId);
            if (i == 0)
            {
                if (OM) { startTR(0, aggregateId); }
                local.edmiPutAggrByIndex(aggregateId, index, doubleVal, typeList); 
                if (OM) { endTR(); } return;
            }

			// The value is cleaned only when it is a long beyond the Int32 range, so small
			// integers reach the server unchanged.
			wrapCall(i, "edmiPutAggrByIndex", new object[] { CleanID(aggregateId), index, CleanObj(doubleVal), CleanIDs(typeList) });
		}

        public void ChangeOpenMode(long systeminstanceId, int openMode)
        {
            int i = ID2Idx(systeminstanceId);
            // No OM handling here, because this is the local call that openRO and startTR rely on.
            if (i == 0) { local.ChangeOpenMode(systeminstanceId, openMode); return; }
            wrapCall(i, "ChangeOpenMode", new object[] { CleanID(systeminstanceId), openMode });
        }

        public long CreateAggr(long instance, long attributeName)
        {
            int i = ID2Idx(instance);
            if (i == 0)
            {
                if (OM) { startTR(0, instance); }
                long ret = local.CreateAggr(instance, attributeName);
                if (OM) { endTR(); } return ret;
            }

			object[] res = wrapCall(i, "CreateAggr", new object[] { CleanID(instance), CleanID(attributeName) });
			// Example: for instance 0x0200000000000040 the server receives 0x40; if it returns
			// 0x77, the caller gets 0x0200000000000077, which routes back to slot 2.
			return MarkIDByIdx((long)res[0], i);
		}

        public long CreateInstance(long modelId, long entityName)
        {
            int i = ID2Idx(modelId);
            if (i == 0)
            {
                if (OM) { startTR(modelId, 0); }
                long ret = local.CreateInstance(modelId, entityName);
                if (OM) { endTR(); } return ret;
            }

			object[] res = wrapCall(i, "CreateInstance", new object[] { CleanID(modelId), CleanID(entityName) });
			return MarkIDByIdx((long)res[0], i);
		}

        public long CreateNestedAggr(long aggregateId)
        {
            int i = ID2Idx(aggregateId);
            if (i == 0)
            {
                if (OM) { startTR(0, aggregateId); }
                long ret = local.CreateNestedAggr(aggregateId);
                if (OM) { endTR(); } return ret;
            }

			object[] res = wrapCall(i, "CreateNestedAggr", new object[] { CleanID(aggregateId) });
			return MarkIDByIdx((long)res[0], i);
		}

        public long CreateNestedAggrByIndex(long aggregate, long index)
        {
            int i = ID2Idx(aggregate);
            if (i == 0)
            {
                if (OM) { startTR(0, aggregate); }
                long ret = local.CreateNestedAggrByIndex(aggregate, index);
                if (OM) { endTR(); } return ret;
            }

			object[] res = wrapCall(i, "CreateNestedAggrByIndex", new object[] { CleanID(aggregate), index });
			return MarkIDByIdx((long)res[0], i);
		}

        public long CreateNestedTypedAggr(long aggrId, long[] typeList, long index = -1)
        {
            int i = ID2Idx(aggrId);
            if (i == 0)
            {
                if (OM) { startTR(0, aggrId); }
                long ret = local.CreateNestedTypedAggr(aggrId, typeList, index);
                if (OM) { endTR(); } return ret;
            }

			// index is not an ID and is sent as is, including its default of -1.
			object[] res = wrapCall(i, "CreateNestedTypedAggr", new object[] { CleanID(aggrId), CleanIDs(typeList), index});
			return MarkIDByIdx((long)res[0], i);
		}

        public long CreateTypedAggr(long instanceId, long attrName, long[] typeList)
        {
            int i = ID2Idx(instanceId);
            if (i == 0)
            {
                if (OM) { startTR(0, instanceId); }
                long ret = local.CreateTypedAggr(instanceId, attrName, typeList);
                if (OM) { endTR(); } return ret;
            }

			object[] res = wrapCall(i, "CreateTypedAggr", new object[] { CleanID(instanceId), CleanID(attrName), CleanIDs(typeList) });
			return MarkIDByIdx((long)res[0], i);
		}

        public void DeleteInstanceAndReferences(long instanceId) {
            int i = ID2Idx(instanceId);
            if (i == 0) {
                if (OM) { startTR(0, instanceId); }
                local.DeleteInstanceAndReferences(instanceId);
                if (OM) { endTR(); } return;
            }

			wrapCall(i, "DeleteInstanceAndReferences", new object[] { CleanID(instanceId) });
        }

        public object GetAggrElementWithNull(long aggregateId, long index, ref long[] typeList) {
            int i = ID2Idx(aggregateId);
            if (i == 0) { 
                if (OM) { openRO(0, aggregateId); }
                return local.GetAggrElementWithNull(aggregateId, index, ref typeList);
            }

			// The caller's typeList is not sent; the server returns its ref result as ret[1],
			// which replaces typeList after marking, and null stays null.
			object[] ret = wrapCall(i, "GetAggrElementWithNull", new object[] { CleanID(aggregateId), index });
			typeList = MarkIDsByIdx((long[])ret[1], i);
			// A long result beyond the Int32 range is taken as an ID and marked; smaller numbers,
			// strings and doubles come back unchanged.
			return MarkObjByIdx(ret[0], i);
		}

		public long[] GetAggrInstances(long aggregateId, long maxNumberOfHits = 0)
        {
            int i = ID2Idx(aggregateId);
            if (i == 0) { 
                if (OM) { openRO(0, aggregateId); }
                return local.GetAggrInstances(aggregateId, maxNumberOfHits);
            }
            
			// maxNumberOfHits is a count and is sent unchanged; each returned instance ID is
			// marked for slot i.
			object[] ret = wrapCall(i, "GetAggrInstances", new object[] { CleanID(aggregateId), maxNumberOfHits });
			return MarkIDsByIdx((long[])ret[0], i);
		}

		public object GetAttrWithNull(long instanceId, long attributeName, ref long[] typeList) {
            int i = ID2Idx(instanceId);
            if (i == 0) {
                if (OM) { openRO(0, instanceId); }
                return local.GetAttrWithNull(instanceId, attributeName, ref typeList);
            }

			object[] ret = wrapCall(i, "GetAttrWithNull", new object[] { CleanID(instanceId), CleanID(attributeName) });
			typeList = MarkIDsByIdx((long[])ret[1], i);
			return MarkObjByIdx(ret[0], i);
		}

		public object GetAttr(long instanceId, string attributeName, ref long[] typeList) {
            int i = ID2Idx(instanceId);
            if (i == 0) {
                if (OM) { openRO(0, instanceId); }
                return local.GetAttr(instanceId, attributeName, ref typeList);
            }

			object[] ret = wrapCall(i, "GetAttr", new object[] { CleanID(instanceId), attributeName });
			typeList = MarkIDsByIdx((long[])ret[1], i);
			return MarkObjByIdx(ret[0], i);
		}

		public long GetDefinedType(string schemaName, string typeName, long ID = 0)
        {
			int i = ID2Idx(ID);
			if (i == 0)
            {
				// With OM, the schema is fetched locally before the type lookup.
				if (OM) { local.GetSchema(schemaName, 0); }
				return local.GetDefinedType(schemaName, typeName, ID);
			}

			// ID only chooses the connection; the server receives 0, so it resolves the name in
			// its own local store, and the answer is marked for slot i.
			object[] ret = wrapCall(i, "GetDefinedType", new object[] { schemaName, typeName, 0L });
			return MarkIDByIdx((long)ret[0], i);
		}

		public long[] GetDefinedTypes(string schemaName, string[] typeName, long ID = 0)
        {
			int i = ID2Idx(ID);
			if (i == 0)
            {
				// The plural lookups also fetch the dictionary model schema, by its upper-cased
				// name.
				if (OM) { local.GetSchema(schemaName, 0);  local.GetSchema("sdai_dictionary_model".ToUpperInvariant(), 0); }
				return local.GetDefinedTypes(schemaName, typeName, ID);
			}

			object[] ret = wrapCall(i, "GetDefinedTypes", new object[] { schemaName, typeName, 0L });
			return MarkIDsByIdx((long[])ret[0], i);
		}

		public long GetEntityInSchema(string schemaName, string entityName, long ID = 0)
        {
			int i = ID2Idx(ID);
			if (i == 0)
            {
				if (OM) { local.GetSchema(schemaName, 0); }
				return local.GetEntityInSchema(schemaName, entityName, ID);
			}

			object[] ret = wrapCall(i, "GetEntityInSchema", new object[] { schemaName, entityName, 0L });
			return MarkIDByIdx((long)ret[0], i);
		}

		public long[] GetEntitiesInSchema(string schemaName, string[] entityName, long ID = 0)
        {
			int i = ID2Idx(ID);
			if (i == 0)
            {
				if (OM) { local.GetSchema(schemaName, 0); local.GetSchema("sdai_dictionary_model".ToUpperInvariant(), 0); }
				return local.GetEntitiesInSchema(schemaName, entityName, ID);
			}
			
			object[] ret = wrapCall(i, "GetEntitiesInSchema", new object[] { schemaName, entityName, 0L });
			return MarkIDsByIdx((long[])ret[0], i);
		}

        public long GetInstanceModel(long instanceId) {
            int i = ID2Idx(instanceId);
            if (i == 0) { 
                return local.GetInstanceModel(instanceId);
            }
			
			object[] ret = wrapCall(i, "GetInstanceModel", new object[] { CleanID(instanceId) });
			return MarkIDByIdx((long)ret[0], i);
        }

        public long GetInstanceType(long instanceId)
        {
            int i = ID2Idx(instanceId);
            if (i == 0) { 
                if (OM) { openRO(0, instanceId); }
                return local.GetInstanceType(instanceId);
            }

			object[] ret = wrapCall(i, "GetInstanceType", new object[] { CleanID(instanceId) });
			return MarkIDByIdx((long)ret[0], i);
		}

        public long GetModel(string repositoryName, string modelName, long ID = 0) {
			int i = ID2Idx(ID);
			if (i == 0) {
				return local.GetModel( repositoryName, modelName, ID);
			}
			
			object[] ret = wrapCall(i, "GetModel", new object[] { repositoryName, modelName, 0L });
			return MarkIDByIdx((long)ret[0], i);
		}

        public long GetSchema(string schemaName, long ID = 0) {
			int i = ID2Idx(ID);
			if (i == 0) {
			 return local.GetSchema( schemaName, ID);
            }

			object[] ret = wrapCall(i, "GetSchema", new object[] { schemaName, 0L });
			return MarkIDByIdx((long)ret[0], i);
		}

		public void PutAttr(long instanceId, long attributeName, object value, long[] typeList)
        {
            int i = ID2Idx(instanceId);
            if (i == 0)
            {
                if (OM) { startTR(0, instanceId); }
                local.PutAttr(instanceId, attributeName, value, typeList); 
                if (OM) { endTR(); } return;
            }

			wrapCall(i, "PutAttr", new object[] { CleanID(instanceId), CleanID(attributeName), CleanObj(value), CleanIDs(typeList) });
		}

        public long[] SelectInstances(long modelId, string entityName, string condition = "", long maxNumberOfHits = 0, int options = 0) {
            int i = ID2Idx(modelId);
            if (i == 0) {
                if (OM) { openRO(modelId, 0); }
                return local.SelectInstances(modelId, entityName, condition, maxNumberOfHits, options);
            }
            
			// entityName and condition are text and go to the server as given.
			object[] ret = wrapCall(i, "SelectInstances", new object[] { CleanID(modelId), entityName, condition, maxNumberOfHits, options});
			return MarkIDsByIdx((long[])ret[0], i);
		}

        public long SizeOf(long aggregateId) {
            int i = ID2Idx(aggregateId);
            if (i == 0) {
                if (OM) { openRO(0, aggregateId); }
                return local.SizeOf(aggregateId);
            }
            
			object[] ret = wrapCall(i, "SizeOf", new object[] { CleanID(aggregateId) });
			// A size is a count, not an ID, so it is returned without marking.
			return (long)ret[0];
		}

        public void UnsetAggrByIndex(long aggregateId, long index) {
            int i = ID2Idx(aggregateId);
            if (i == 0) {
                if (OM) { startTR(0, aggregateId); }
                local.UnsetAggrByIndex(aggregateId, index); 
                if (OM) { endTR(); } return;
            }

			wrapCall(i, "UnsetAggrByIndex", new object[] { CleanID(aggregateId), index });
		}

        public void UnsetAttr(long instanceId, long attributeName) {
            int i = ID2Idx(instanceId);
            if (i == 0) {
                if (OM) { startTR(0, instanceId); }
                local.UnsetAttr(instanceId, attributeName);
                if (OM) { endTR(); } return;
            }
            
			wrapCall(i, "UnsetAttr", new object[] { CleanID(instanceId), CleanID(attributeName) });
		}

		public long GetLowerBound(long aggregateId)
        {
			int i = ID2Idx(aggregateId);
			if (i == 0)
            {
				if (OM) { openRO(0, aggregateId); }
				return local.GetLowerBound(aggregateId);
			}

			object[] ret = wrapCall(i, "GetLowerBound", new object[] { CleanID(aggregateId) });
			return (long)ret[0];
		}

		public void CommitAllTransactions(long[] IDs = null) {
            // Null commits every local transaction; with a list, only IDs whose top byte is 0 are
            // committed, and remote IDs are ignored.
            if (IDs == null) { local.CommitAllTransactions(null); return; }
            long[] localIDs = IDs.Where(x => ID2Idx(x) == 0).ToArray();
            if (localIDs.Length > 0) local.CommitAllTransactions(localIDs);
        }

        public void AbortAllTransactions(long[] IDs = null) {
            if (IDs == null) { local.AbortAllTransactions(null); return; }
            long[] localIDs = IDs.Where(x => ID2Idx(x) == 0).ToArray();
            if (localIDs.Length > 0) local.AbortAllTransactions(localIDs);

            // Local transactions are aborted before this check, so they are already rolled back
            // when the exception for remote IDs is thrown.
            long test = IDs.Where(x => ID2Idx(x) != 0).Count();
            if (test > 0) { throw new Exception("Rollback for remote model not implemened"); }
		}

        public void StartModelsWriteTransaction(long[] modelIds) { 
            // Only local models get a transaction, and remote ones are skipped silently; a null
            // array makes Where throw ArgumentNullException.
            long[] localIDs = modelIds.Where(x => ID2Idx(x) == 0).ToArray();
            if (localIDs.Length > 0) local.StartModelsWriteTransaction(localIDs);
        }

		public long ValidateModel(long dataModelId, string diagnosticFile, long options, long ruleSchemaId, string userOutputFile)
        {
			int i = ID2Idx(dataModelId);
			if (i == 0)
            {
                if(OM) { openRO(dataModelId, 0);}
                return local.ValidateModel(dataModelId, diagnosticFile, options, ruleSchemaId, userOutputFile);
            }
			// Both the model ID and the rule schema ID are cleaned, and the numeric result is
			// marked as an ID.
			object[] ret = wrapCall(i, "ValidateModel", new object[] { CleanID(dataModelId), diagnosticFile, options, CleanID(ruleSchemaId), userOutputFile});
			return MarkIDByIdx((long)ret[0], i);
		}

		public long ValidateInstance(long currInst, string diagnosticFile, long options, long ruleSchemaId, string userOutputFile)
        {
			int i = ID2Idx(currInst);
			if (i == 0) {
                if(OM) { openRO(0, currInst);}
                return local.ValidateInstance(currInst, diagnosticFile, options, ruleSchemaId, userOutputFile);
            }
			object[] ret = wrapCall(i, "ValidateInstance", new object[] { CleanID(currInst), diagnosticFile, options, CleanID(ruleSchemaId), userOutputFile });
			return MarkIDByIdx((long)ret[0], i);
		}

		public void WriteStepFile(string repName, string headModName, string modName, string outFileName,
			string diaFileName, string shortNamesFile, long options, long realPrecision, ref long nbWarnings, ref long nbErrors, long ID = 0)
        {
            int i = ID2Idx(ID);
            if (i == 0)
            {
                // The local call receives 0 in place of ID, which is the same value in this
                // branch.
                local.WriteStepFile(repName, headModName, modName, outFileName,
                    diaFileName, shortNamesFile, options, realPrecision, ref nbWarnings, ref nbErrors, 0);
                return;
            }

            // A remote write goes through the connection's own file call, not wrapCall; the header
            // model, diagnostic and short-names files are not forwarded, and the warning and error
            // counters keep their incoming values.
            _conn[i].RemoteWriteStepFile(repName, modName, null, (int)realPrecision, outFileName, options);
		}

		public void ReadStepFile(string fileName, string logFileName, string sumFileName, string repositoryName, string headerModelName,
			string modelName, string schemaName, string shortNamesFile, long cacheSize, long options, long ID = 0)
        {
			int i = ID2Idx(ID);
			if (i == 0)
            {
				local.ReadStepFile(fileName, logFileName, sumFileName, repositoryName, headerModelName, modelName, schemaName, shortNamesFile, cacheSize, options, 0);
				return;
			}
		    
            // Only repository, model, schema, file name and options reach the remote read; the
            // log, summary, header, short-names and cache arguments are unused on this path.
            _conn[i].RemoteReadStepFile(repositoryName, modelName, schemaName, fileName, options);
		}

		public void WriteXMLFile(string repositoryName, string modelName, string headerRepositoryName, string headerModelName, string xmlConfigurationName, string xmlFileName,
			string diagnosticFileName, ulong options, ref long nbWarnings, ref long nbErrors, long ID = 0)
        {
			int i = ID2Idx(ID);
			if (i == 0)
			{
				// Unlike the STEP calls, the local XML calls pass ID through, which is 0 in this
				// branch.
				local.WriteXMLFile( repositoryName, modelName, headerRepositoryName, headerModelName, xmlConfigurationName, xmlFileName, diagnosticFileName, options, ref nbWarnings, ref nbErrors,ID);
				return;
			}

			// options is narrowed from ulong to long for the remote call, and the counters are
			// left unchanged.
			_conn[i].RemoteWriteXmlFile(repositoryName, modelName, null, 15, xmlFileName, (long)options);
		}
		public void ReadXMLFile(string xmlFileName, string diagnosticFileName, string repositoryName, string modelName, string headerRepositoryName,
			string headerModelName, string schemaName, ulong options, ref long nbWarnings, ref long nbErrors, long ID = 0)
        {
			int i = ID2Idx(ID);
			if (i == 0)
			{
				local.ReadXMLFile(xmlFileName, diagnosticFileName, repositoryName, modelName, headerRepositoryName, headerModelName, schemaName, options, ref nbWarnings, ref nbErrors, ID);
				return;
			}

			_conn[i].RemoteReadXmlFile(repositoryName, modelName, schemaName, xmlFileName, (long)options);
		}

		public void DeleteModelContents(long modelId)
        {
            int i = ID2Idx(modelId);
            if (i == 0) {
                if (OM) { startTR(modelId, 0); }
                local.DeleteModelContents(modelId);
                if (OM) { endTR(); } return;
            }

			wrapCall(i, "DeleteModelContents", new object[] { CleanID(modelId) });
		}

		public long edmiGetHashedAttrInstance(long modelId, long attributeName, string attrStringValue, long attrIntegerValue, ref long instance)
        {
			int i = ID2Idx(modelId);
			if (i == 0)
            {
				if (OM) { openRO(modelId, 0); }
				return local.edmiGetHashedAttrInstance(modelId, attributeName, attrStringValue, attrIntegerValue, ref instance);
			}

			object[] ret = wrapCall(i, "edmiGetHashedAttrInstance", new object[] 
                { CleanID(modelId), CleanID(attributeName), attrStringValue, (long)CleanObj(attrIntegerValue)});
			// The found instance is marked only when it lies outside the Int32 range; the return
			// value comes back unmarked.
			instance = (long)MarkObjByIdx(ret[1], i);
			return (long)ret[0];
		}

		public long GetAttrDefinition(long entity, string attributeName)
        {
			int i = ID2Idx(entity);
			if (i == 0)
            {
				if (OM) { openRO(0, entity); }
				return local.GetAttrDefinition(entity, attributeName);
			}

			object[] ret = wrapCall(i, "GetAttrDefinition", new object[] { CleanID(entity), attributeName });
			return MarkIDByIdx((long)ret[0], i);
		}

		public long[] GetAttrsDefinition(long[] entity, string[] attributeName)
        {
			// Only the first entity chooses the route, so all entities must belong to the same
			// store; an empty array throws IndexOutOfRangeException.
			int i = ID2Idx(entity[0]);
			if (i == 0)
            {
				if (OM) { openRO(0, entity[0]); }
				return local.GetAttrsDefinition(entity, attributeName);
			}

			object[] ret = wrapCall(i, "GetAttrsDefinition", new object[] { CleanIDs(entity), attributeName });
			return MarkIDsByIdx((long[])ret[0], i);
		}

		public long edmiGetAggrOwner(long aggrId, ref long aggrOwnerInstanceOrParentAggr, ref long aggrOwnerAttrId)
        {
			int i = ID2Idx(aggrId);
			if (i == 0)
            {
				if (OM) { openRO(0, aggrId); }
				return local.edmiGetAggrOwner(aggrId, ref aggrOwnerInstanceOrParentAggr, ref aggrOwnerAttrId);
			}

			object[] ret = wrapCall(i, "edmiGetAggrOwner", new object[] { CleanID(aggrId) });
			// The reply holds the method result followed by the two ref values in declared order,
			// as unwrapCall builds it.
			aggrOwnerAttrId = MarkIDByIdx((long)ret[2], i);
			aggrOwnerInstanceOrParentAggr = MarkIDByIdx((long)ret[1], i);
			return (long)ret[0];
		}
		#endregion
    }
}
