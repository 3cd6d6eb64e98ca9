/*
 * Forwards each operation to a static method of an edmiNET library assembly that it loads and
 * inspects by reflection at run time. getEdmImpl resolves the library types once per process into
 * static fields and then calls the private constructor. Construction runs the instance field
 * initializers, which look up each library method by name and exact parameter types and bind it to
 * a matching delegate. Each public method then passes its arguments to its delegate. The batch
 * lookups retry failed names in the SDAI_DICTIONARY_MODEL schema. A per-type pair of dictionaries
 * maps objects to long ids and back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace Melvedex.Express.runtime.impl.localedm {
	public class EdmImpl : EdmFacade {
		/// <summary>
		/// Every delegate type here mirrors the parameter list of one library method, so that
		/// CreateDelegate can bind to it directly.
		/// </summary>
		protected delegate void RemoveT (/*long*/ long aggregateId, /*long*/ long index);

		/// <summary>
		/// Each delegate field like this one is set when an instance is constructed, so its
		/// GetMethod call reads the static types that getEdmImpl resolved first. If no method
		/// matches the name and exact parameter types, GetMethod returns null and CreateDelegate
		/// throws, which makes construction fail.
		/// </summary>
		protected RemoveT _RemoveT = (RemoveT) System.Delegate.CreateDelegate (typeof(RemoveT), _edmN.GetMethod ("Remove", new System.Type[] { typeof(long), typeof(long) }));

		public void Remove (long aggregateId, long index) {
			this._RemoveT (aggregateId, index);
		}

		/// <summary>
		/// The value parameter is typed object, so any boxed value reaches the library without
		/// conversion. typeList is null when the caller omits it.
		/// </summary>
		protected delegate void edmiPutAggrByIndexT (/*long*/ long aggregateId, /*long*/ long index, object doubleVal, /*long[]*/ long[] typeList = null);

		/// <summary>
		/// This one binds on the EnumDelegateWorkaround type rather than _edmN, as do
		/// GetAggrElementWithNull, GetAttrWithNull, GetAttr, PutAttr and SelectInstances.
		/// </summary>
		protected edmiPutAggrByIndexT _edmiPutAggrByIndexT = (edmiPutAggrByIndexT) System.Delegate.CreateDelegate (typeof(edmiPutAggrByIndexT), _enumDelegateWorkaround.GetMethod ("edmiPutAggrByIndex", new System.Type[] { typeof(long), typeof(long), typeof(object), typeof(long[]) }));

		public void edmiPutAggrByIndex (long aggregateId, long index, object doubleVal, /*long[]*/ long[] typeList = null) {
			this._edmiPutAggrByIndexT (aggregateId, index, doubleVal, typeList);
		}

		protected delegate void ChangeOpenModeT (/*long*/ long systeminstanceId, int openMode);

		/// <summary>
		/// The lookup uses the library's nested SdaiAccessMode type for the second parameter, so it
		/// depends on _SdaiAccessMode having been resolved. The wrapper itself takes a plain int;
		/// EdmConstants names 0 and 1 for read-only and read-write.
		/// </summary>
		protected ChangeOpenModeT _ChangeOpenModeT = (ChangeOpenModeT) System.Delegate.CreateDelegate (typeof(ChangeOpenModeT), _edmN.GetMethod ("ChangeOpenMode", new System.Type[] { typeof(long), _SdaiAccessMode }));

		public void ChangeOpenMode (/*long*/ long systeminstanceId, int openMode) {
			this._ChangeOpenModeT (systeminstanceId, openMode);
		}

		protected delegate /*long*/ long CreateAggrT (/*long*/ long instance, /*long*/ long attributeName);

		protected CreateAggrT _CreateAggrT = (CreateAggrT) System.Delegate.CreateDelegate (typeof(CreateAggrT), _edmN.GetMethod ("CreateAggr", new System.Type[] { typeof(long), typeof(long) }));

		public /*long*/ long CreateAggr (/*long*/ long instance, /*long*/ long attributeName) {
			return (/*long*/ long) this._CreateAggrT (instance, attributeName);
		}

		protected delegate /*long*/ long CreateInstanceT (/*long*/ long modelId, /*long*/ long entityName);

		protected CreateInstanceT _CreateInstanceT = (CreateInstanceT) System.Delegate.CreateDelegate (typeof(CreateInstanceT), _edmN.GetMethod ("CreateInstance", new System.Type[] { typeof(long), typeof(long) }));

		public /*long*/ long CreateInstance (/*long*/ long modelId, /*long*/ long entityName) {
			return (/*long*/ long) this._CreateInstanceT (modelId, entityName);
		}

		protected delegate /*long*/ long CreateNestedAggrT (/*long*/ long aggregateId);

		protected CreateNestedAggrT _CreateNestedAggrT = (CreateNestedAggrT) System.Delegate.CreateDelegate (typeof(CreateNestedAggrT), _edmN.GetMethod ("CreateNestedAggr", new System.Type[] { typeof(long) }));

		public /*long*/ long CreateNestedAggr (/*long*/ long aggregateId) {
			return (/*long*/ long) this._CreateNestedAggrT (aggregateId);
		}

		protected delegate /*long*/ long CreateNestedAggrByIndexT (/*long*/ long aggregate, /*long*/ long index);

		protected CreateNestedAggrByIndexT _CreateNestedAggrByIndexT = (CreateNestedAggrByIndexT) System.Delegate.CreateDelegate (typeof(CreateNestedAggrByIndexT), _edmN.GetMethod ("CreateNestedAggrByIndex", new System.Type[] { typeof(long), typeof(long) }));

		public /*long*/ long CreateNestedAggrByIndex (/*long*/ long aggregate, /*long*/ long index) {
			return (/*long*/ long) this._CreateNestedAggrByIndexT (aggregate,index);
		}

		/// <summary>
		/// index defaults to -1 when omitted, both here and on the public wrapper below.
		/// </summary>
		protected delegate /*long*/ long CreateNestedTypedAggrT (/*long*/ long aggrId, /*long[]*/ long[] typeList, /*long*/ long index = (long)-1);

		protected CreateNestedTypedAggrT _CreateNestedTypedAggrT = (CreateNestedTypedAggrT) System.Delegate.CreateDelegate (typeof(CreateNestedTypedAggrT), _edmN.GetMethod ("CreateNestedTypedAggr", new System.Type[] { typeof(long), typeof(long[]), typeof(long) }));

		/// <summary>
		/// The caller's typeList array and index go through unchanged. The library decides what -1
		/// selects.
		/// </summary>
		public /*long*/ long CreateNestedTypedAggr (/*long*/ long aggrId, /*long[]*/ long[] typeList, /*long*/ long index = (long)-1) {
			return (/*long*/ long) _CreateNestedTypedAggrT (aggrId, typeList, index);
		}

		protected delegate /*long*/ long CreateTypedAggrT (/*long*/ long instanceId, /*long*/ long attrName, /*long[]*/ long[] typeList);

		protected CreateTypedAggrT _CreateTypedAggrT = (CreateTypedAggrT) System.Delegate.CreateDelegate (typeof(CreateTypedAggrT), _edmN.GetMethod ("CreateTypedAggr", new System.Type[] { typeof(long), typeof(long), typeof(long[]) }));

		public /*long*/ long CreateTypedAggr (/*long*/ long instanceId, /*long*/ long attrName, /*long[]*/ long[] typeList) {
			return (/*long*/ long) _CreateTypedAggrT (instanceId, attrName, typeList);
		}

		protected delegate void DeleteInstanceAndReferencesT (/*long*/ long instanceId);

		protected DeleteInstanceAndReferencesT _DeleteInstanceAndReferencesT = (DeleteInstanceAndReferencesT) System.Delegate.CreateDelegate (typeof(DeleteInstanceAndReferencesT), _edmN.GetMethod ("DeleteInstanceAndReferences", new System.Type[] { typeof(long) }));

		public void DeleteInstanceAndReferences (/*long*/ long instanceId) {
			this._DeleteInstanceAndReferencesT (instanceId);
		}

		/// <summary>
		/// typeList is by reference, which lets the library method put a different array in the
		/// caller's variable.
		/// </summary>
		protected delegate object GetAggrElementWithNullT (/*long*/ long aggregateId, /*long*/ long index, ref /*long[]*/ long[] typeList);

		/// <summary>
		/// MakeByRefType is needed so that GetMethod matches the library parameter declared as ref
		/// long[]. A plain long[] would not be found.
		/// </summary>
		protected GetAggrElementWithNullT _GetAggrElementWithNullT = (GetAggrElementWithNullT) System.Delegate.CreateDelegate(typeof(GetAggrElementWithNullT), _enumDelegateWorkaround.GetMethod("_GetAggrElementWithNull", new System.Type[] { typeof(long), typeof(long), typeof(long[]).MakeByRefType() }));

		public object GetAggrElementWithNull (/*long*/ long aggregateId, /*long*/ long index, ref /*long[]*/ long[] typeList) {
			return this._GetAggrElementWithNullT (aggregateId, index, ref typeList);
		}

		/// <summary>
		/// maxNumberOfHits defaults to 0 and is forwarded as given. How 0 is treated is up to the
		/// library method.
		/// </summary>
		protected delegate /*long[]*/ long[] GetAggrInstancesT (/*long*/ long aggregateId, /*long*/ long maxNumberOfHits = 0);

		protected GetAggrInstancesT _GetAggrInstancesT = (GetAggrInstancesT) System.Delegate.CreateDelegate (typeof(GetAggrInstancesT), _edmN.GetMethod ("GetAggrInstances", new System.Type[] { typeof(long), typeof(long) }));

		public /*long[]*/ long[] GetAggrInstances (/*long*/ long aggregateId, /*long*/ long maxNumberOfHits = 0) {
			return (/*long[]*/ long[]) this._GetAggrInstancesT (aggregateId, maxNumberOfHits);
		}

		protected delegate object GetAttrWithNullT (/*long*/ long instanceId, /*long*/ long attributeName, ref /*long[]*/ long[] typeList);

		protected GetAttrWithNullT _GetAttrWithNullT = (GetAttrWithNullT) System.Delegate.CreateDelegate(typeof(GetAttrWithNullT), _enumDelegateWorkaround.GetMethod("_GetAttrWithNull", new System.Type[] { typeof(long), typeof(long), typeof(long[]).MakeByRefType() }));

		public object GetAttrWithNull (/*long*/ long instanceId, /*long*/ long attributeName, ref /*long[]*/ long[] typeList) {
			return _GetAttrWithNullT (instanceId, attributeName, ref typeList);
		}

		/// <summary>
		/// Unlike GetAttrWithNull, which takes a long attributeName, this overload takes the
		/// attribute name as a string. It binds to the library's _GetAttr.
		/// </summary>
		protected delegate object GetAttrT2 (/*long*/ long instanceId, string attributeName, ref /*long[]*/ long[] typeList);

		protected GetAttrT2 _GetAttrT2 = (GetAttrT2) System.Delegate.CreateDelegate (typeof(GetAttrT2), _enumDelegateWorkaround.GetMethod("_GetAttr", new System.Type[] { typeof(long), typeof(string), typeof(long[]).MakeByRefType() }));

		public object GetAttr (/*long*/ long instanceId, string attributeName, ref /*long[]*/ long[] typeList) {
			return _GetAttrT2 (instanceId, attributeName, ref typeList);
		}

		protected delegate /*long*/ long GetDefinedTypeT (string schemaName, string typeName);

		protected GetDefinedTypeT _GetDefinedTypeT = (GetDefinedTypeT) System.Delegate.CreateDelegate (typeof(GetDefinedTypeT), _edmN.GetMethod ("GetDefinedType", new System.Type[] { typeof(string), typeof(string) }));

		/// <summary>
		/// ID is accepted but never forwarded. The same holds for GetEntityInSchema, GetModel,
		/// GetSchema, the STEP and XML file methods, and the object/id map methods.
		/// </summary>
		public /*long*/ long GetDefinedType (string schemaName, string typeName, /*long*/ long ID=0) {
			return (/*long*/ long) this._GetDefinedTypeT (schemaName, typeName);
		}

		/// <summary>
		/// The result has one entry per type name, in the same order; an empty typeName gives an
		/// empty array. Each name is looked up in schemaName first. If that lookup throws any
		/// exception, the name is looked up again in SDAI_DICTIONARY_MODEL. If the retry also
		/// throws, the exception leaves the method and the partly filled array is lost.
		/// </summary>
		public /*long[]*/ long[] GetDefinedTypes(string schemaName, string[] typeName, /*long*/ long ID = 0) {
			/*long[]*/ long[] retval = new /*long*/ long[typeName.Length];
			for (int i=0;i<retval.Length;i++) {
				try
				{
					retval[i] = GetDefinedType(schemaName, typeName[i], ID);
				} catch (System.Exception) {
					// check sdai_dictionary_model
					retval[i] = GetDefinedType("sdai_dictionary_model".ToUpperInvariant(), typeName[i], ID);
				}
			}
			return retval;
		}

		protected delegate /*long*/ long GetEntityInSchemaT (string schemaName, string entityName);

		protected GetEntityInSchemaT _GetEntityInSchemaT = (GetEntityInSchemaT) System.Delegate.CreateDelegate (typeof(GetEntityInSchemaT), _edmN.GetMethod ("GetEntityInSchema", new System.Type[] { typeof(string), typeof(string) }));

		public /*long*/ long GetEntityInSchema (string schemaName, string entityName, /*long*/ long ID=0) {
			return (/*long*/ long) this._GetEntityInSchemaT (schemaName, entityName);
		}

		/// <summary>
		/// Works like GetDefinedTypes, except that the exact, case-sensitive name
		/// user_defined_entity goes straight to SDAI_DICTIONARY_MODEL. For example,
		/// {"wall","user_defined_entity"} looks up wall in schemaName, with the dictionary as
		/// fallback, and the second name only in the dictionary. If that direct dictionary lookup
		/// throws, the catch repeats the same dictionary lookup once more before the exception
		/// propagates.
		/// </summary>
		public /*long[]*/ long[] GetEntitiesInSchema(string schemaName, string[] entityName, /*long*/ long ID = 0) {
			/*long[]*/ long[] retval = new /*long*/ long[entityName.Length];
			for (int i=0;i<retval.Length;i++) {
				try
				{
					if ("user_defined_entity".Equals(entityName[i]))
					{
						retval[i] = GetEntityInSchema("sdai_dictionary_model".ToUpperInvariant(), entityName[i], ID);
					}
					else
					{
						retval[i] = GetEntityInSchema(schemaName, entityName[i], ID);
					}
				} catch (System.Exception) {
					// check sdai_dictionary_model
					retval[i] = GetEntityInSchema("sdai_dictionary_model".ToUpperInvariant(), entityName[i], ID);
				}
			}
			return retval;
		}

		protected delegate /*long*/ long GetInstanceModelT (/*long*/ long instanceId);

		protected GetInstanceModelT _GetInstanceModelT = (GetInstanceModelT) System.Delegate.CreateDelegate (typeof(GetInstanceModelT), _edmN.GetMethod ("GetInstanceModel", new System.Type[] { typeof(long) }));

		public /*long*/ long GetInstanceModel (/*long*/ long instanceId) {
			return (/*long*/ long) this._GetInstanceModelT (instanceId);
		}

		protected delegate /*long*/ long GetInstanceTypeT (/*long*/ long instanceId);

		protected GetInstanceTypeT _GetInstanceTypeT = (GetInstanceTypeT) System.Delegate.CreateDelegate (typeof(GetInstanceTypeT), _edmN.GetMethod ("GetInstanceType", new System.Type[] { typeof(long) }));

		public /*long*/ long GetInstanceType (/*long*/ long instanceId) {
			return (/*long*/ long) this._GetInstanceTypeT (instanceId);
		}

		protected delegate /*long*/ long GetModelT (string repositoryName, string modelName);

		protected GetModelT _GetModelT = (GetModelT) System.Delegate.CreateDelegate (typeof(GetModelT), _edmN.GetMethod ("GetModel", new System.Type[] { typeof(string), typeof(string) }));

		public /*long*/ long GetModel (string repositoryName, string modelName, /*long*/ long ID=0) {
			return (/*long*/ long) this._GetModelT (repositoryName, modelName);
		}

		protected delegate /*long*/ long GetSchemaT (string schemaName);

		protected GetSchemaT _GetSchemaT = (GetSchemaT) System.Delegate.CreateDelegate (typeof(GetSchemaT), _edmN.GetMethod ("GetSchema", new System.Type[] { typeof(string) }));

		public /*long*/ long GetSchema (string schemaName, /*long*/ long ID = 0) {
			return (/*long*/ long) this._GetSchemaT (schemaName);
		}

		/// <summary>
		/// value is passed as object and typeList as given, so the library receives both exactly as
		/// the caller built them.
		/// </summary>
		protected delegate void PutAttrT (/*long*/ long instanceId, /*long*/ long attributeName, object value, /*long[]*/ long[] typeList);

		protected PutAttrT _PutAttrT = (PutAttrT) System.Delegate.CreateDelegate (typeof(PutAttrT), _enumDelegateWorkaround.GetMethod ("PutAttr", new System.Type[] { typeof(long), typeof(long), typeof(object), typeof(long[]) }));

		public void PutAttr (/*long*/ long instanceId, /*long*/ long attributeName, object value, /*long[]*/ long[] typeList) {
			this._PutAttrT (instanceId, attributeName, value, typeList);
		}

		protected delegate /*long[]*/ long[] SelectInstancesT (/*long*/ long modelId, string entityName, string condition, /*long*/ long maxNumberOfHits, int options);

		/// <summary>
		/// Binds to _SelectInstances on the workaround type. The options int is where a flag such
		/// as EdmConstants.edmiLocalSelectInstancesOptions_SUBTYPES would be passed.
		/// </summary>
		protected SelectInstancesT _SelectInstancesT = (SelectInstancesT) System.Delegate.CreateDelegate (typeof(SelectInstancesT), _enumDelegateWorkaround.GetMethod ("_SelectInstances", new System.Type[] { typeof(long), typeof(string), typeof(string), typeof(long), typeof(int) }));

		/// <summary>
		/// Omitted arguments take the defaults shown, and all five values are forwarded unchanged.
		/// </summary>
		public /*long[]*/ long[] SelectInstances (/*long*/ long modelId, string entityName, string condition = "", /*long*/ long maxNumberOfHits = 0, int options = 0) {
			return (/*long[]*/ long[]) this._SelectInstancesT (modelId, entityName, condition, maxNumberOfHits, options);
		}

		protected delegate /*long*/ long SizeOfT (/*long*/ long aggregateId);

		protected SizeOfT _SizeOfT = (SizeOfT) System.Delegate.CreateDelegate (typeof(SizeOfT), _edmN.GetMethod ("SizeOf", new System.Type[] { typeof(long) }));

		public /*long*/ long SizeOf (/*long*/ long aggregateId) {
			return (/*long*/ long) this._SizeOfT (aggregateId);
		}

		protected delegate void UnsetAggrByIndexT (/*long*/ long aggregateId, /*long*/ long index);

		protected UnsetAggrByIndexT _UnsetAggrByIndexT = (UnsetAggrByIndexT) System.Delegate.CreateDelegate (typeof(UnsetAggrByIndexT), _edmN.GetMethod ("UnsetAggrByIndex", new System.Type[] { typeof(long), typeof(long) }));

		public void UnsetAggrByIndex (/*long*/ long aggregateId, /*long*/ long index) {
			this._UnsetAggrByIndexT (aggregateId, index);
		}

		protected delegate void UnsetAttrT (/*long*/ long instanceId, /*long*/ long attributeName);

		protected UnsetAttrT _UnsetAttrT = (UnsetAttrT) System.Delegate.CreateDelegate (typeof(UnsetAttrT), _edmN.GetMethod ("UnsetAttr", new System.Type[] { typeof(long), typeof(long) }));

		public void UnsetAttr (/*long*/ long instanceId, /*long*/ long attributeName) {
			this._UnsetAttrT (instanceId, attributeName);
		}

		protected delegate /*long*/ long GetLowerBoundT (/*long*/ long aggregateId);

		protected GetLowerBoundT _GetLowerBoundT = (GetLowerBoundT) System.Delegate.CreateDelegate (typeof(GetLowerBoundT), _edmN.GetMethod ("GetLowerBound", new System.Type[] { typeof(long) }));

		public /*long*/ long GetLowerBound (/*long*/ long aggregateId) {
			return (/*long*/ long) this._GetLowerBoundT (aggregateId);
		}

		protected delegate void CommitAllTransactionsT ();

		/// <summary>
		/// The empty Type array matches only a parameterless library overload.
		/// </summary>
		protected CommitAllTransactionsT _CommitAllTransactionsT = (CommitAllTransactionsT) System.Delegate.CreateDelegate (typeof(CommitAllTransactionsT), _edmN.GetMethod ("CommitAllTransactions", new System.Type[] {}));

		/// <summary>
		/// IDs is ignored, and the parameterless library call commits every open transaction rather
		/// than a chosen subset.
		/// </summary>
		public void CommitAllTransactions (/*long[]*/ long[] IDs = null) {
			this._CommitAllTransactionsT ();
		}

		protected delegate void AbortAllTransactionsT ();

		protected AbortAllTransactionsT _AbortAllTransactionsT = (AbortAllTransactionsT) System.Delegate.CreateDelegate (typeof(AbortAllTransactionsT), _edmN.GetMethod ("AbortAllTransactions", new System.Type[] {}));

		/// <summary>
		/// IDs is ignored here too, and every open transaction is aborted.
		/// </summary>
		public void AbortAllTransactions (/*long[]*/ long[] IDs = null) {
			this._AbortAllTransactionsT ();
		}

		protected delegate void StartModelsWriteTransactionT (/*long[]*/ long[] modelIds);

		protected StartModelsWriteTransactionT _StartModelsWriteTransactionT = (StartModelsWriteTransactionT) System.Delegate.CreateDelegate (typeof(StartModelsWriteTransactionT), _edmN.GetMethod ("StartModelsWriteTransaction", new System.Type[] { typeof(long[]) }));

		/// <summary>
		/// modelIds is handed to the library as is; this wrapper doesn't check it for null or
		/// duplicates.
		/// </summary>
		public void StartModelsWriteTransaction(/*long[]*/ long[] modelIds) {
			this._StartModelsWriteTransactionT (modelIds);
		}

		protected delegate /*long*/ long ValidateModelT (/*long*/ long dataModelId, string diagnosticFile, /*long*/ long options, /*long*/ long ruleSchemaId, string userOutputFile);

		protected ValidateModelT _ValidateModelT = (ValidateModelT) System.Delegate.CreateDelegate (typeof(ValidateModelT), _edmN.GetMethod ("ValidateModel", new System.Type[] { typeof(long), typeof(string), typeof(long), typeof(long), typeof(string) }));

		/// <summary>
		/// The library's long result is returned unchanged. options takes values such as
		/// EdmConstants.edmiValidateOptions_FULL_VALIDATION.
		/// </summary>
		public /*long*/ long ValidateModel(/*long*/ long dataModelId, string diagnosticFile, /*long*/ long options, /*long*/ long ruleSchemaId, string userOutputFile) {
			return (/*long*/ long) this._ValidateModelT (dataModelId, diagnosticFile, options, ruleSchemaId, userOutputFile);
		}

		protected delegate /*long*/ long ValidateInstanceT (/*long*/ long currInst, string diagnosticFile, /*long*/ long options, /*long*/ long ruleSchemaId, string userOutputFile);

		protected ValidateInstanceT _ValidateInstanceT = (ValidateInstanceT) System.Delegate.CreateDelegate (typeof(ValidateInstanceT), _edmN.GetMethod ("ValidateInstance", new System.Type[] { typeof(long), typeof(string), typeof(long), typeof(long), typeof(string) }));

		/// <summary>
		/// Same parameters and return as ValidateModel, but applied to the single instance
		/// currInst.
		/// </summary>
		public /*long*/ long ValidateInstance(/*long*/ long currInst, string diagnosticFile, /*long*/ long options, /*long*/ long ruleSchemaId, string userOutputFile) {
			return (/*long*/ long) this._ValidateInstanceT (currInst, diagnosticFile, options, ruleSchemaId, userOutputFile);
		}

		/// <summary>
		/// nbWarnings and nbErrors are by reference, so any counts the library writes show up in
		/// the caller's variables after the call.
		/// </summary>
		protected delegate void WriteStepFileT (string repName, string headModName, string modName, string outFileName, string diaFileName, string shortNamesFile, /*long*/ long options, /*long*/ long realPrecision, ref /*long*/ long nbWarnings, ref /*long*/ long nbErrors);

		protected WriteStepFileT _WriteStepFileT = (WriteStepFileT) System.Delegate.CreateDelegate (typeof(WriteStepFileT), _edmN.GetMethod ("WriteStepFile", new System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(long), typeof(long), typeof(long).MakeByRefType(), typeof(long).MakeByRefType() }));

		/// <summary>
		/// ID is dropped, and all the other arguments reach the library in the same order.
		/// </summary>
		public void WriteStepFile(string repName, string headModName, string modName, string outFileName, string diaFileName, string shortNamesFile, /*long*/ long options, /*long*/ long realPrecision, ref /*long*/ long nbWarnings, ref /*long*/ long nbErrors, /*long*/ long ID=0) {
			this._WriteStepFileT (repName, headModName, modName, outFileName, diaFileName, shortNamesFile, options, realPrecision, ref nbWarnings, ref nbErrors);
		}

		protected delegate void ReadStepFileT (string fileName, string logFileName, string sumFileName, string repositoryName, string headerModelName, string modelName, string schemaName, string shortNamesFile, /*long*/ long cacheSize, /*long*/ long options);

		protected ReadStepFileT _ReadStepFileT = (ReadStepFileT) System.Delegate.CreateDelegate (typeof(ReadStepFileT), _edmN.GetMethod ("ReadStepFile", new System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(long), typeof(long) }));

		/// <summary>
		/// ID is dropped, and the ten remaining arguments are forwarded in declaration order.
		/// </summary>
		public void ReadStepFile(string fileName, string logFileName, string sumFileName, string repositoryName, string headerModelName, string modelName, string schemaName, string shortNamesFile, /*long*/ long cacheSize, /*long*/ long options, /*long*/ long ID=0) {
			this._ReadStepFileT (fileName, logFileName, sumFileName, repositoryName, headerModelName, modelName, schemaName, shortNamesFile, cacheSize, options);
		}

		/// <summary>
		/// options is ulong here, unlike the long options of the STEP methods. The lookup must
		/// therefore use typeof(ulong) to find the method.
		/// </summary>
		protected delegate void WriteXMLFileT (string repositoryName, string modelName, string headerRepositoryName, string headerModelName, string xmlConfigurationName, string xmlFileName, string diagnosticFileName, /*ulong*/ ulong options, ref /*long*/ long nbWarnings, ref /*long*/ long nbErrors);

		protected WriteXMLFileT _WriteXMLFileT = (WriteXMLFileT) System.Delegate.CreateDelegate (typeof(WriteXMLFileT), _edmN.GetMethod ("WriteXMLFile", new System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(ulong), typeof(long).MakeByRefType(), typeof(long).MakeByRefType() }));

		public void WriteXMLFile(string repositoryName, string modelName, string headerRepositoryName, string headerModelName, string xmlConfigurationName, string xmlFileName, string diagnosticFileName, /*ulong*/ ulong options, ref /*long*/ long nbWarnings, ref /*long*/ long nbErrors, /*long*/ long ID=0) {
			this._WriteXMLFileT (repositoryName, modelName, headerRepositoryName, headerModelName, xmlConfigurationName, xmlFileName, diagnosticFileName, options, ref nbWarnings, ref nbErrors);
		}

		protected delegate void ReadXMLFileT (string xmlFileName, string diagnosticFileName, string repositoryName, string modelName, string headerRepositoryName, string headerModelName, string schemaName, /*ulong*/ ulong options, ref /*long*/ long nbWarnings, ref /*long*/ long nbErrors);

		protected ReadXMLFileT _ReadXMLFileT = (ReadXMLFileT) System.Delegate.CreateDelegate (typeof(ReadXMLFileT), _edmN.GetMethod ("ReadXMLFile", new System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(ulong), typeof(long).MakeByRefType(), typeof(long).MakeByRefType() }));

		/// <summary>
		/// Uses the same ulong options and by-ref warning and error counters as WriteXMLFile.
		/// </summary>
		public void ReadXMLFile(string xmlFileName, string diagnosticFileName, string repositoryName, string modelName, string headerRepositoryName, string headerModelName, string schemaName, /*ulong*/ ulong options, ref /*long*/ long nbWarnings, ref /*long*/ long nbErrors, /*long*/ long ID=0) {
			this._ReadXMLFileT (xmlFileName, diagnosticFileName, repositoryName, modelName, headerRepositoryName, headerModelName, schemaName, options, ref nbWarnings, ref nbErrors);
		}

		protected delegate void DeleteModelContentsT (/*long*/ long modelId);

		protected DeleteModelContentsT _DeleteModelContentsT = (DeleteModelContentsT) System.Delegate.CreateDelegate (typeof(DeleteModelContentsT), _edmN.GetMethod ("DeleteModelContents", new System.Type[] { typeof(long) }));

		public void DeleteModelContents(/*long*/ long modelId) {
			this._DeleteModelContentsT (modelId);
		}

		protected delegate /*long*/ long edmiGetHashedAttrInstanceT (/*long*/ long modelId, /*long*/ long attributeName, string attrStringValue, /*long*/ long attrIntegerValue, ref /*long*/ long instance);

		/// <summary>
		/// Bound on the _edmi type rather than _edmN. The instance parameter is by reference, so
		/// the library can put an instance id into the caller's variable alongside the returned
		/// long.
		/// </summary>
		protected edmiGetHashedAttrInstanceT _edmiGetHashedAttrInstanceT = (edmiGetHashedAttrInstanceT) System.Delegate.CreateDelegate (typeof(edmiGetHashedAttrInstanceT), _edmi.GetMethod ("edmiGetHashedAttrInstance", new System.Type[] { typeof(long), typeof(long), typeof(string), typeof(long), typeof(long).MakeByRefType() }));

		public /*long*/ long edmiGetHashedAttrInstance(/*long*/ long modelId, /*long*/ long attributeName, string attrStringValue, /*long*/ long attrIntegerValue, ref /*long*/ long instance) {
			return this._edmiGetHashedAttrInstanceT (modelId, attributeName, attrStringValue, attrIntegerValue, ref instance);
		}

		protected delegate /*long*/ long GetAttrDefinitionT (/*long*/ long entity, string attributeName);

		protected GetAttrDefinitionT _GetAttrDefinitionT = (GetAttrDefinitionT) System.Delegate.CreateDelegate (typeof(GetAttrDefinitionT), _edmN.GetMethod ("GetAttrDefinition", new System.Type[] { typeof(long), typeof(string) }));

		/// <summary>
		/// Looks up one attribute of one entity. GetAttrsDefinition below does the same for many
		/// pairs in a single call.
		/// </summary>
		public /*long*/ long GetAttrDefinition(/*long*/ long entity, string attributeName) {
			return this._GetAttrDefinitionT (entity, attributeName);
		}

		/// <summary>
		/// Reads attributeName as groups separated by null entries. Every group uses the next entry
		/// of entity, and every null gives 0 in the result. For example, entity {E1,E2} with names
		/// {"a","b",null,"c"} gives {def(E1,a), def(E1,b), 0, def(E2,c)}. entity needs an entry for
		/// each group that holds a name, or the index goes past its end.
		/// </summary>
		public long[] GetAttrsDefinition(/*long*/ long[] entity, string[] attributeName) {
			long[] retval = new /*long*/ long[attributeName.Length];
			int j = 0;
			for (int i=0;i<retval.Length;i++) {
				if (attributeName[i] != null) retval[i] = this._GetAttrDefinitionT (entity[j], attributeName[i]); else {
					retval[i] = 0;
					j++;
				}
			}
			return retval;
		}

		protected delegate /*long*/ long edmiGetAggrOwnerT (/*long*/ long aggrId, ref /*long*/ long aggrOwnerInstanceOrParentAggr, ref /*long*/ long aggrOwnerAttrId);

		/// <summary>
		/// Bound on _edmi. Two by-ref outputs return the owner instance or parent aggregate and the
		/// owning attribute, beside the long return value.
		/// </summary>
		protected edmiGetAggrOwnerT _edmiGetAggrOwnerT = (edmiGetAggrOwnerT) System.Delegate.CreateDelegate (typeof(edmiGetAggrOwnerT), _edmi.GetMethod ("edmiGetAggrOwner", new System.Type[] { typeof(long), typeof(long).MakeByRefType(), typeof(long).MakeByRefType() }));

		public /*long*/ long edmiGetAggrOwner (/*long*/ long aggrId, ref /*long*/ long aggrOwnerInstanceOrParentAggr, ref /*long*/ long aggrOwnerAttrId) {
			return this._edmiGetAggrOwnerT (aggrId,ref aggrOwnerInstanceOrParentAggr,ref aggrOwnerAttrId);
		}

		/// <summary>
		/// Keyed by a caller-chosen type object. Item1 maps each object to its id, and Item2 maps
		/// each id back to its object. setObjsIds is the only writer, and it fills both maps
		/// together.
		/// </summary>
		private IDictionary<object, System.Tuple<IDictionary<object, /*long*/ long>,IDictionary</*long*/ long, object>>> _objsids = new Dictionary<object, System.Tuple<IDictionary<object, /*long*/ long>,IDictionary</*long*/ long, object>>>();

		/// <summary>
		/// Returns true once setObjsIds has run for this type, even if the lists it was given were
		/// empty.
		/// </summary>
		public bool hasObjsIds(object type, /*long*/ long ID = 0) {
			return this._objsids.ContainsKey (type);
		}

		/// <summary>
		/// Replaces the whole mapping for type with the pairs objs[i] and ids[i]. The map pair is
		/// created the first time a type is seen and reused after that.
		/// </summary>
		public void setObjsIds (object type, IList<object> objs, IList</*long*/ long> ids, /*long*/ long ID = 0) {
			System.Tuple<IDictionary<object,/*long*/ long>,IDictionary</*long*/ long, object>> dicts;
			if (!this._objsids.TryGetValue (type,out dicts)) {
				this._objsids.Add (type, dicts = new System.Tuple<IDictionary<object,/*long*/ long>,IDictionary</*long*/ long, object>> (new Dictionary<object,/*long*/ long>(), new Dictionary</*long*/ long,object>()));
			}
			// Clearing both maps first makes each call a replacement of the previous mapping for
			// this type rather than a merge with it.
			dicts.Item1.Clear ();
			dicts.Item2.Clear ();
			// The loop runs for objs.Count entries. ids must have at least that many, or the
			// indexer throws; any extra ids are ignored.
			for (int i = 0; i < objs.Count; i++) {
				/*long*/ long cid = ids [i];
				object o = objs [i];
				// Add throws on a duplicate id here, or on a duplicate or null object on the next
				// line, and the maps stay partly filled. The id is stored before the object, so a
				// failure on the next line leaves that id only in Item2.
				dicts.Item2.Add (cid, o);
				dicts.Item1.Add(o,cid);
			}
		}

		/// <summary>
		/// Throws KeyNotFoundException if type was never registered or if obj isn't in its map.
		/// Objects match by their own Equals and GetHashCode.
		/// </summary>
		public /*long*/ long getIdByObj(object type, object obj, /*long*/ long ID=0) {
			return (/*long*/ long) this._objsids [type].Item1 [obj];
		}

		/// <summary>
		/// Throws KeyNotFoundException if type was never registered or if id isn't in its map.
		/// </summary>
		public object getObjById(object type, /*long*/ long id) {
			return this._objsids [type].Item2 [id];
		}

		/// <summary>
		/// Set once by getEdmImpl and read by every delegate initializer, so they must be in place
		/// before any instance is built.
		/// </summary>
		protected static System.Type _edmN;
		protected static System.Type _edmi;
		protected static System.Type _enumDelegateWorkaround;
		protected static System.Type _edmiTypes;
		protected static System.Type _SdaiAccessMode;

		/// <summary>
		/// The library types are resolved only once per process, while _edmN is still null, under a
		/// lock so that no call sees _edmN before the other types. Every call returns a new instance
		/// with freshly bound delegates.
		/// </summary>
		public static EdmImpl getEdmImpl() {
			// The lock covers only the if statement, and the null check runs inside it, so
			// concurrent first calls load the library once.
			lock (typeof(EdmImpl))
			if (_edmN == null) {
				Assembly edmiNET = null;
				try {
					// Type.GetType with a name that names no assembly searches only the calling
					// assembly and the core library. When it finds the type there, that type's
					// assembly is used and no file is loaded.
					System.Type edmNtype = System.Type.GetType ("Melvedex.edmiNET.edmN");
					if (edmNtype != null) {
						edmiNET = edmNtype.Assembly;
					} else {
						// The process name is compared exactly and without extension. It chooses
						// between two file names, and LoadFrom resolves a relative file name
						// against the current directory.
						if ("edmappserver".Equals(Process.GetCurrentProcess().ProcessName)) {
							edmiNET = Assembly.LoadFrom ("edmiNET_appserver.dll");
						}
						else {
							edmiNET = Assembly.LoadFrom ("edmiNET.dll");
						}
					}
				} catch (System.Exception e) {
					// The failure is logged and rethrown with throw, which keeps the original
					// stack trace. _edmN is still null at this point, so a later call tries the
					// load again.
					System.Console.WriteLine ("EDMWrapper failed to load edmiNET: " + e.ToString ());
					throw;
				}
				try {
					// Passing true makes GetType throw TypeLoadException for a missing type
					// instead of returning null.
					_edmN = edmiNET.GetType ("Melvedex.edmiNET.edmN", true);
					_edmi = edmiNET.GetType ("Melvedex.edmiNET.edmi", true);
					_enumDelegateWorkaround = edmiNET.GetType ("Melvedex.edmiNET.EnumDelegateWorkaround", true);
					_edmiTypes = edmiNET.GetType ("Melvedex.edmiNET.edmiTypes", true);
					// GetNestedType finds only public nested types this way, and it returns null
					// instead of throwing when none matches.
					_SdaiAccessMode = _edmiTypes.GetNestedType ("SdaiAccessMode");
				} catch (System.Exception e) {
					System.Console.WriteLine ("EDMWrapper failed to resolve loaded edmiNET types: " + e.ToString ());
					throw;
				}
			}
			// The constructor runs after the static types are resolved, so the field initializers
			// bind their delegates against them.
			return new EdmImpl ();
		}

		/// <summary>
		/// Being private, the constructor can only be reached through getEdmImpl, which resolves
		/// the library types before any delegate initializer reads them.
		/// </summary>
		private EdmImpl () {
		}
	}
}
