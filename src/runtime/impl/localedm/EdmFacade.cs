/*
 * Declares operations over models, instances, aggregates, schemas and attribute definitions, all
 * passed as long identifiers rather than as objects. Callers get identifiers from the lookup and
 * create methods, then pass them back to the get, put, unset, remove and size calls. Transaction,
 * validation and file read and write methods work on whole models or repositories, and the last
 * four members map objects to identifiers.
 */
using System.Collections.Generic;

namespace Melvedex.Express.runtime.impl.localedm
{
	public interface EdmFacade
	{
		void Remove(long aggregateId, long index);
		/// <summary>
		/// typeList defaults to null so callers may omit it; as with every optional parameter here,
		/// the default is compiled into calling code, so changing it means rebuilding callers.
		/// </summary>
		void edmiPutAggrByIndex(long aggregateId, long index, object doubleVal, long[] typeList = null);
		void ChangeOpenMode(long systeminstanceId, int openMode);
		long CreateAggr(long instance, long attributeName);
		long CreateInstance(long modelId, long entityName);
		long CreateNestedAggr(long aggregateId);
		long CreateNestedAggrByIndex(long aggregate, long index);
		/// <summary>
		/// Unlike CreateNestedAggrByIndex, index comes last and may be left out, in which case
		/// callers pass -1.
		/// </summary>
		long CreateNestedTypedAggr(long aggrId, long[] typeList, long index = -1L);
		long CreateTypedAggr(long instanceId, long attrName, long[] typeList);
		void DeleteInstanceAndReferences(long instanceId);
		/// <summary>
		/// typeList is ref, so an implementation can hand back a different array, and callers
		/// should read it after the call.
		/// </summary>
		object GetAggrElementWithNull(long aggregateId, long index, ref long[] typeList);
		long[] GetAggrInstances(long aggregateId, long maxNumberOfHits = 0L);
		object GetAttrWithNull(long instanceId, long attributeName, ref long[] typeList);
		/// <summary>
		/// Unlike GetAttrWithNull, this takes the attribute as a string rather than a long
		/// identifier.
		/// </summary>
		object GetAttr(long instanceId, string attributeName, ref long[] typeList);
		long GetDefinedType(string schemaName, string typeName, long ID);
		/// <summary>
		/// Array form of GetDefinedType: several names in one call, one long array back.
		/// </summary>
		long[] GetDefinedTypes(string schemaName, string[] typeName, long ID);
		long GetEntityInSchema(string schemaName, string entityName, long ID);
		long[] GetEntitiesInSchema(string schemaName, string[] entityName, long ID);
		long GetInstanceModel(long instanceId);
		long GetInstanceType(long instanceId);
		long GetModel(string repositoryName, string modelName, long ID);
		long GetSchema(string schemaName, long ID);
		void PutAttr(long instanceId, long attributeName, object value, long[] typeList);
		long[] SelectInstances(long modelId, string entityName, string condition = "", long maxNumberOfHits = 0L, int options = 0);
		long SizeOf(long aggregateId);
		void UnsetAggrByIndex(long aggregateId, long index);
		void UnsetAttr(long instanceId, long attributeName);
		long GetLowerBound(long aggregateId);
		/// <summary>
		/// Each transaction call takes an array, so several identifiers are handled in one call.
		/// </summary>
		void CommitAllTransactions(long[] IDs);
		void AbortAllTransactions(long[] IDs);
		void StartModelsWriteTransaction(long[] modelIds);
		long ValidateModel(long dataModelId, string diagnosticFile, long options, long ruleSchemaId, string userOutputFile);
		long ValidateInstance(long currInst, string diagnosticFile, long options, long ruleSchemaId, string userOutputFile);
		/// <summary>
		/// nbWarnings and nbErrors are ref, so counts come back through the caller's variables,
		/// which C# requires to be assigned first.
		/// </summary>
		void WriteStepFile(string repName, string headModName, string modName, string outFileName, string diaFileName, string shortNamesFile, long options, long realPrecision, ref long nbWarnings, ref long nbErrors, long ID);
		void ReadStepFile(string fileName, string logFileName, string sumFileName, string repositoryName, string headerModelName, string modelName, string schemaName, string shortNamesFile, long cacheSize, long options, long ID);
		/// <summary>
		/// The XML methods take ulong options, while the STEP methods take long.
		/// </summary>
		void WriteXMLFile(string repositoryName, string modelName, string headerRepositoryName, string headerModelName, string xmlConfigurationName, string xmlFileName, string diagnosticFileName, ulong options, ref long nbWarnings, ref long nbErrors, long ID);
		void ReadXMLFile(string xmlFileName, string diagnosticFileName, string repositoryName, string modelName, string headerRepositoryName, string headerModelName, string schemaName, ulong options, ref long nbWarnings, ref long nbErrors, long ID);
		void DeleteModelContents(long modelId);
		/// <summary>
		/// Besides the long return value, an instance can come back through the ref instance
		/// argument.
		/// </summary>
		long edmiGetHashedAttrInstance(long modelId, long attributeName, string attrStringValue, long attrIntegerValue, ref long instance);
		long GetAttrDefinition(long entity, string attributeName);
		long[] GetAttrsDefinition(long[] entity, string[] attributeName);
		long edmiGetAggrOwner(long aggrId, ref long aggrOwnerInstanceOrParentAggr, ref long aggrOwnerAttrId);

		bool hasObjsIds(object type, long ID);
		/// <summary>
		/// Takes objects and identifiers as two separate lists, with type and ID.
		/// </summary>
		void setObjsIds(object type, IList<object> objs, IList<long> ids, long ID);
		long getIdByObj(object type, object obj, long ID);
		/// <summary>
		/// Unlike the other three mapping members, this takes no ID argument.
		/// </summary>
		object getObjById(object type, long id);
	}
}
