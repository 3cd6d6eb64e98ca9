/*
 * Binds typed schema facades to a local EDM store reached through the static `edm` handle,
 * converting between CLR objects and stored ids and values. `_getModelInstance` opens or reuses a
 * model, builds the schema's `SchemaInfo`, registers the store ids of its types and attributes
 * with `resetTypeByEDMTypeId`, and constructs the schema's implementation type. The static helpers
 * then read and write attributes and aggregate elements through `convertEdmValue2Object` and
 * `convertObject2EdmValue`. Values from other models go through `checkOrCloneObject` before they
 * are written. Every helper dereferences `edm`, `schemasByFacade` and `modelsById`, so a model has
 * to be obtained before any of them runs. Instance wrappers can be cached per id in weak
 * references when the `CacheInstances` option is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.runtime.impl;
using Melvedex.Express.runtime.attributes;

namespace Melvedex.Express.runtime.impl.localedm
{
/// <inheritdoc/>
public class ModelFactoryImpl : Melvedex.Express.runtime.basetypes.ModelFactory
{
	/// <summary>
	/// Created when the type initializes; `getInstance` always returns this one object.
	/// </summary>
	protected static ModelFactoryImpl singleton = new ModelFactoryImpl();

	/// <summary>
	/// Assigned lazily by `_getModelInstance` and replaced by an `EdmWrapper` the first time a
	/// connection string is passed; all later calls then go through the wrapper.
	/// </summary>
	internal static EdmFacade edm;

	/// <summary>
	/// Shared zero-length default for type lists; callers copy it into a local before passing that
	/// local by ref, so the field itself is never handed out as a ref target.
	/// </summary>
	private static long[] emptyTypeList = new long[0];

	/// <summary>
	/// Holds one `SchemaInfo` per facade schema type; `initOrGetSchemaType` creates the entry on
	/// first model access and `getSchemaType` only looks it up afterwards.
	/// </summary>
	protected static SchemaInfoHolder<SchemaInfo> schemasByFacade = new SchemaInfoHolder<SchemaInfo>();
	/// <summary>
	/// Model wrappers keyed by store model id, consulted before a model is opened; the converters
	/// and `create` cast entries to `LocalEDMModel` and expect the model to be present here.
	/// </summary>
	protected static IDictionary<long, Melvedex.Express.runtime.basetypes.ModelType> modelsById = new Dictionary<long, Melvedex.Express.runtime.basetypes.ModelType>();
	/// <summary>
	/// Null means instance caching is off; `setOption("CacheInstances", ...)` creates or drops the
	/// dictionary, and `newInst` checks it on every wrap.
	/// </summary>
	protected static IDictionary<object, WeakReference> instancesById = null;

	/// <summary>
	/// Passed to `Copying.copyDeep` only when an aggregate is copied by reference, with the target
	/// model id boxed as its second argument.
	/// </summary>
	private static Copying.isDifferentModelsDelegate isDifferentModelsObjDelegate = new Copying.isDifferentModelsDelegate(isDifferentModelsObj);


	protected ModelFactoryImpl() : base()
	{

	}
	/// <inheritdoc/>
	public static ModelFactory getInstance()
	{
		return singleton;
	}

	/**
	 * Returns existing or create new model.
	 * @param _params if first object {@code long} then is model id in database
	 * (model should be found), otherwise it expects model ({@code String}) and
	 * repository ({@code String}) names.
	 */
	/// <inheritdoc/>
	public T getModelInstance<T>(object[] _params) where T : Melvedex.Express.runtime.basetypes.ModelType
	{
		// The cast succeeds only if the implementation type built for T's schema is assignable to
		// T.
		return (T)getModelInstance(typeof(T), _params);
	}
	/// <inheritdoc/>
	public Melvedex.Express.runtime.basetypes.ModelType getModelInstance(System.Type type, object[] _params)
	{
		return _getModelInstance(type, _params);
	}
	/// <inheritdoc/>
	public class AttrInfo : Melvedex.Express.runtime.impl.AttrInfo
	{
	}
	/// <inheritdoc/>
	public class TypeInfo : Melvedex.Express.runtime.impl.TypeInfo
	{
	}
	/// <inheritdoc/>
	public class SchemaInfo : Melvedex.Express.runtime.impl.SchemaInfo
	{
		/// <summary>
		/// This reverse lookup works only after `resetTypeByEDMTypeId` has registered id pairs for
		/// this schema and model.
		/// </summary>
		public TypeInfo getTypeByEDMTypeId(long typeId)
		{
			return (TypeInfo)edm.getObjById(this, typeId);
		}
		public AttrInfo getAttrByEDMAttrId(long attrId)
		{
			return (AttrInfo)edm.getObjById(this, attrId);
		}
		/// <summary>
		/// `ID` is a model or instance id that scopes the lookup in `edm`; `create` passes the
		/// model id, the attribute helpers pass the instance id.
		/// </summary>
		public long getEDMTypeIdByType(TypeInfo type, long ID)
		{
			return edm.getIdByObj(this, type, ID);
		}
		public long getEDMAttrIdByAttr(AttrInfo attr, long ID)
		{
			return edm.getIdByObj(this, attr, ID);
		}
		/// <summary>
		/// Builds two parallel lists, `objs` and `ids`: the schema first, then the entity types,
		/// their attributes, and the defined types. Both lists go to `setObjsIds` in a single call.
		/// Unless `force` is set, it returns at once when `edm` already holds ids for this schema
		/// and ID.
		/// </summary>
		public void resetTypeByEDMTypeId(bool force, long ID)
		{
			if (!force && edm.hasObjsIds(this, ID)) return;
			IList<object> objs = new List<object>();
			IList<long> ids = new List<long>();
			long schemaId = edm.GetSchema(this.edmName, ID);
			objs.Add(this); ids.Add(schemaId);
			// `tis` and `tinames` come from two separate queries over the same dictionary values;
			// entries are matched to `tids` purely by position.
			object[] tis = this.typesByFacade.Values.Where(x => !x.defType.HasValue).ToArray();
			string[] tinames = this.typesByFacade.Values.Where(x => !x.defType.HasValue).Select(x => x.edmName).ToArray();
			long[] tids = edm.GetEntitiesInSchema(this.edmName, tinames, ID);
			List<object> attrsObjs = new List<object>();
			List<string> attrsNames = new List<string>();
			// Each returned type id is taken to correspond to the name at the same index in
			// `tinames`.
			for (int i = 0; i < tids.Length; i++)
			{
				objs.Add(tis[i]); ids.Add(tids[i]);
				TypeInfo ti = (TypeInfo)tis[i];
				if (ti.attrs != null)
					foreach (AttrInfo attr in ti.attrs)
					{
						// The attribute name is the lookup key sent to the store, so a missing
						// name stops the whole registration.
						if (attr.edmName == null)
							throw new Exception("Null edmName in attr");
						attrsObjs.Add(attr);
						attrsNames.Add(attr.edmName);
					}
				// A null entry closes each type's attribute group in both lists. The result of
				// `GetAttrsDefinition` is indexed the same way, and its separator slots are
				// skipped because their `attrsObjs` entry is null. Example: type A with attributes
				// x and y, then type B with z, gives names [x, y, null, z, null].
				attrsObjs.Add(null);
				attrsNames.Add(null);
			}
			long[] atids = edm.GetAttrsDefinition(tids, attrsNames.ToArray());
			for (int i = 0; i < atids.Length; i++)
			{
				if (attrsObjs[i] != null)
				{
					objs.Add(attrsObjs[i]);
					ids.Add(atids[i]);
				}
			}
			// Types with a `defType` are the defined types; they are resolved separately by name
			// with `GetDefinedTypes`.
			object[] definedTypes = this.typesByFacade.Values.Where(x => x.defType.HasValue).ToArray();
			string[] definedTypeNames = this.typesByFacade.Values.Where(x => x.defType.HasValue).Select(x => x.edmName).ToArray();
			long[] dtids = edm.GetDefinedTypes(this.edmName, definedTypeNames, ID);
			// Defined types are matched by position too, in the order GetDefinedTypes returns them
			// for definedTypeNames.
			for (int i = 0; i < dtids.Length; i++)
			{
				objs.Add(definedTypes[i]); ids.Add(dtids[i]);
			}
			edm.setObjsIds(this, objs, ids, ID);
		}
		/// <summary>
		/// The base class creates infos through these overrides, so the casts to the nested
		/// `TypeInfo` and `AttrInfo` throughout this class hold.
		/// </summary>
		protected override Melvedex.Express.runtime.impl.TypeInfo createTypeInfo()
		{
			return new TypeInfo();
		}
		protected override Melvedex.Express.runtime.impl.AttrInfo createAttrInfo()
		{
			return new AttrInfo();
		}
		public SchemaInfo(System.Type t, string _implStr) : base(t, _implStr)
		{

		}
	}

	/// <summary>
	/// `_params` takes three forms. A long is an existing model id. Two strings are repository and
	/// model names, looked up with connection 0. Three strings are a connection, a repository and a
	/// model. Example: {"conn", "Repo", "M"} wraps `edm`, registers "conn" and looks up Repo/M on
	/// that connection. The id form returns the cached model or builds a new wrapper without
	/// changing open modes.
	/// </summary>
	protected static ModelType _getModelInstance(System.Type type, object[] _params)
	{
		if (edm == null) edm = EdmImpl.getEdmImpl();

		// A non-long first element sends the call down the name path with `modelId` 0.
		long modelId = _params[0] is long ? (long)_params[0] : 0;
		if (modelId == 0)
		{
			long connId = 0;
			if (_params.Length == 3)
			{
				// Wrapping happens once; later calls reuse the existing wrapper and its registered
				// connections.
				if(!(edm is EdmWrapper)) edm = new EdmWrapper(edm, false);
				connId = ((EdmWrapper)edm).addConn((string)_params[0]);
				modelId = edm.GetModel((string)_params[1], (string)_params[2], connId);
			}
			else
				modelId = edm.GetModel((string)_params[0], (string)_params[1], connId);
			// A cached model is returned before any open-mode change, so modes are set only the
			// first time a model is looked up by name.
			if (modelsById.ContainsKey(modelId)) return modelsById[modelId];
			long[] emptyTypeList = new long[0];
			// The model's "Rep" attribute is the repository id that must be reopened alongside the
			// model.
			long repps = (long)edm.GetAttr(modelId, "Rep", ref emptyTypeList);
			// Tries to open the repository and the model for writing, falling back to read-only for
			// whichever part refuses.
			try
			{
				edm.ChangeOpenMode(repps, EdmConstants.SdaiAccessMode_sdaiRW);
				try
				{
					edm.ChangeOpenMode(modelId, EdmConstants.SdaiAccessMode_sdaiRW);
				}
				catch (Exception)
				{
					// If only the model refuses write access, the repository stays read-write and
					// the model is opened read-only.
					edm.ChangeOpenMode(modelId, EdmConstants.SdaiAccessMode_sdaiRO);
				}
			}
			catch (Exception)
			{
				// When the repository refuses write access, both are opened read-only; an
				// exception here propagates to the caller.
				edm.ChangeOpenMode(repps, EdmConstants.SdaiAccessMode_sdaiRO);
				edm.ChangeOpenMode(modelId, EdmConstants.SdaiAccessMode_sdaiRO);
			};
		}
		else if (modelsById.ContainsKey(modelId))
			return modelsById[modelId];

		// The schema info is created on first use for this facade type with the implementation key
		// "localedm".
		SchemaInfo si = schemasByFacade.initOrGetSchemaType(type, "localedm");
		// This call is not forced, so id registration runs only when the store has no ids yet for
		// this schema and model.
		si.resetTypeByEDMTypeId(false, modelId);
		// The implementation type needs a public constructor taking the long model id; otherwise
		// `GetConstructor` returns null and the call fails.
		ConstructorInfo constructorm = si.impl.GetConstructor(new System.Type[] { typeof(long) });
		ModelType modelip = (ModelType)constructorm.Invoke(new object[] { modelId});
		// Reached only when the id is not cached, so `Add` does not see a duplicate key here.
		modelsById.Add(modelId, modelip);
		return modelip;
	}


	/// <summary>
	/// Names are compared exactly and unknown names are ignored. The checks are not chained with
	/// else, but the names differ, so at most one branch applies per call.
	/// </summary>
	public static void setOption(Type schemaType, LocalEDMModel __model, string name, object value)
	{
		if("OnEntityCreate".Equals(name))
			__model.__option = (IList<ModelType.OnEntityCreate>)value;
		if ("DoResetPreloadedDBData".Equals(name))
		{
			// Forces id re-registration for this schema and model. It then empties the model cache
			// except for this model, so other models get new wrappers on their next lookup.
			var si = schemasByFacade.getSchemaType(schemaType);
			si.resetTypeByEDMTypeId(true, __model.__getId());
			modelsById.Clear();
			modelsById.Add(__model.__getId(), (ModelType)__model);
		}
		if ("CacheInstances".Equals(name))
		{
			// True creates the cache only if none exists, so setting it twice keeps existing
			// entries. Any other value, including null or a string, drops the cache.
			Boolean newV = true;
			if (newV.Equals(value) && instancesById == null)
			{
				instancesById = new Dictionary<object, WeakReference>();
			}
			else if(!true.Equals(value) && instancesById != null)
			{
				instancesById = null;
			}
		}
	}
	/// <summary>
	/// Returns null for unknown names and for "DoResetPreloadedDBData", which has no stored state.
	/// </summary>
	public static object getOption(Type schemaType, LocalEDMModel __model, string name)
	{
		if ("OnEntityCreate".Equals(name))
			return __model.__option;
		if("CacheInstances".Equals(name))
			return instancesById != null;
		return null;
	}

	/// <summary>
	/// With caching off, every call builds a fresh wrapper. With caching on, a live cached wrapper
	/// is returned. A collected one is rebuilt and stored back into the same `WeakReference`, so
	/// the dictionary entry is reused. Keys are boxed longs, which compare by value.
	/// </summary>
	private static object newInst(TypeInfo ti, object longId)
	{
		if (instancesById == null)
			return ti.newInst(longId);
		object instance;
		WeakReference weakRef;
		if (!instancesById.TryGetValue(longId, out weakRef))
		{
			instancesById.Add(longId, weakRef = new WeakReference(instance = ti.newInst(longId)));
		}
		else if ((instance = weakRef.Target) == null)
		{
			instance = ti.newInst(longId);
			weakRef.Target = instance;
		}
		return instance;
	}

	/// <summary>
	/// A null or empty `edmName` selects the type info by CLR facade type; otherwise the schema's
	/// EDM name decides. An absent key throws `KeyNotFoundException`.
	/// </summary>
	public static object fromId(Type schemaType, Type type, string edmName, long __id)
	{
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		TypeInfo ti = string.IsNullOrEmpty(edmName) ?
			(TypeInfo)si.typesByFacade[type] : (TypeInfo)si.typesByEdmName[edmName];
		return newInst(ti, __id);
	}

	/// <summary>
	/// Non-long keys and id 0 yield null. The wrapper type comes from the stored instance type, so
	/// the result is the most specific type, not a base type.
	/// </summary>
	public static object findInstanceByKey(Type schemaType, LocalEDMObject __model, Object key)
	{
		if (key == null || !(key is long)) return null;
		long id = (long)key;
		if (id == 0) return null;
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		long typeId = edm.GetInstanceType(id);
		return newInst(si.getTypeByEDMTypeId(typeId), key);
	}

	/// <summary>
	/// The model comes from `__model`, or from `__refInstance`'s model when `__model` is null;
	/// `createElement` paths always use the latter. The new instance is wrapped, optional attribute
	/// values are assigned, then the model's creation callbacks run.
	/// </summary>
	public static object create(Type schemaType
		, LocalEDMObject __model, LocalEDMObject __refInstance
		, Type type, object[] attributeValues)
	{
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		TypeInfo ti = (TypeInfo)si.typesByFacade[type];

		long modelId = __model == null ? edm.GetInstanceModel(__refInstance.__getId()) : __model.__getId();
		long defTypeId = si.getEDMTypeIdByType(ti, modelId);
		long instId = edm.CreateInstance(modelId, defTypeId);

		object ip = fromId(schemaType, type, null, instId);
		// The owning model must already be in `modelsById`, which `getModelInstance` ensures for
		// models opened through it.
		LocalEDMModel model = (LocalEDMModel)modelsById[modelId];

		if (attributeValues != null)
		{
			int j = 0;
			// Collects the type and its supertypes, up to 100 levels, with the type itself at
			// index 0 and the root last.
			TypeInfo[] parentTypes = new TypeInfo[100];
			TypeInfo parent = ti;
			while (parent != null)
			{
				parentTypes[j] = parent;
				parent = ((TypeInfo)parent.parent);
				j++;
			}
			int i = 0;
			// Walks from the root supertype down to the type itself, so `attributeValues` lists
			// inherited attributes first. Example: B derives from A; A declares a1 and a2, B
			// declares b1; then values [v0, v1, v2] go to a1, a2 and b1.
			for (; j > 0; j--)
			{
				Melvedex.Express.runtime.impl.AttrInfo[] attrs = ((TypeInfo)parentTypes[j - 1]).attrs;
				for (int k = 0, l = attrs.Length; k < l; k++)
				{
					AttrInfo ai = (AttrInfo)attrs[k];
					// Derived, inverse and redeclaring attributes, and attributes redeclared as
					// derived in `type`, take no slot in `attributeValues`; `i` advances only for
					// explicit ones.
					if (ai.isDerivedBy != null || ai.isInverseFor != null
						|| ai.isRedeclarationOf != null
						|| ai.redeclaredAsDerivedIn(type)) continue;
					// A null entry leaves the attribute unset but still uses up its slot.
					if (attributeValues[i] != null)
					{
						ai.setValue(ip, attributeValues[i]);
					}
					i++;
				}
			}
		}
		// Callbacks see the entity after its attributes have been assigned.
		if (model.__option != null)
			foreach (ModelType.OnEntityCreate oec in (IList<ModelType.OnEntityCreate>)model.__option)
					oec.entityCreated(schemaType, type, (EntityType)ip);
		return ip;
	}

	/// <summary>
	/// Removes the model's contents through `edm`; the wrappers in `modelsById` are left as they
	/// are.
	/// </summary>
	public static void deleteAll(Type schemaType, LocalEDMObject __model)
	{
		edm.DeleteModelContents(__model.__getId());
	}

	public static void delete(LocalEDMObject __inst)
	{
		long longId = __inst.__getId();
		edm.DeleteInstanceAndReferences(longId);
	}

	/// <summary>
	/// The type needs a public parameterless constructor; the defined-type value is set later by
	/// the caller.
	/// </summary>
	public static object createDefinedType(Type type)
	{
		return type.GetConstructor(new Type[0]).Invoke(new object[0]);
	}

	/// <summary>
	/// Defined-type primitives are unwrapped first. A long goes to the hashed lookup as a number,
	/// any other value as its string form. When the hashed call returns nonzero, a filtered select
	/// with single quotes doubled runs instead; for example, O'Neil becomes attrName='O''Neil'.
	/// More than one match throws, and no match returns null.
	/// </summary>
	public static object selectInstancesByHashAttribute(Type schemaType,
		LocalEDMObject __model, Type type, string attrName, object value)
	{
		long modelId = __model.__getId();
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		TypeInfo ti = (TypeInfo)si.typesByFacade[type];
		if (value is DefinedTypePrimitive)
			value = ((DefinedTypePrimitive)value).ValueAsObject;
		long edmInst = 0;
		long or_val = value is long ? (long)value : 0;
		string s_val = value is long ? null : value.ToString();
		long AttrId = si.getEDMAttrIdByAttr((AttrInfo)ti.getAttrByNameDeepMostChild(attrName), __model.__getId());
		long res = edm.edmiGetHashedAttrInstance(modelId, AttrId, s_val, or_val, ref edmInst);
		// A nonzero result from the hashed lookup leads to the slower select over the type and its
		// subtypes.
		if(res != 0)
		{
			long[] edmInsts = edm.SelectInstances(modelId, ti.edmName,
			attrName + "='" + value.ToString().Replace("'", "''") + "'", 0, EdmConstants.edmiLocalSelectInstancesOptions_SUBTYPES);
			if (edmInsts.Length > 1) throw new Exception("Multiple unique keys found");
			if(edmInsts.Length != 0)
				edmInst = edmInsts[0];
		}
		if (edmInst == 0) return null;
		long typeId = edm.GetInstanceType(edmInst);
		return newInst(si.getTypeByEDMTypeId(typeId), edmInst);
	}

	/// <summary>
	/// When T is `EntityType` or one of its base types, every instance in the model is listed
	/// through its Contents and Instances aggregates and each is wrapped by its stored type.
	/// Otherwise the store selects by T's EDM name. With `subTypes` false, every result is wrapped
	/// with T's own type info.
	/// </summary>
	public static IEnumerable<T> selectInstances<T>(Type schemaType,
		LocalEDMObject __inst, bool subTypes)
	{
		long modelId = __inst.__getId();
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		T[] ret = null;
		if (typeof(T).IsAssignableFrom(typeof (EntityType)))
		{
			long[] emptyTypeList = new long[0];
			long rep = (long)edm.GetAttr(modelId, "Contents", ref emptyTypeList);
			long aggr = (long)edm.GetAttr(rep, "Instances", ref emptyTypeList);
			// The aggregate size is cast to int and used as the element count for
			// `GetAggrInstances`.
			int sz = (int)edm.SizeOf(aggr);
			long[] edmInsts = edm.GetAggrInstances(aggr, sz);
			ret = new T[edmInsts.Length];
			for (int i = 0; i < edmInsts.Length; i++)
			{
				long typeId = edm.GetInstanceType(edmInsts[i]);
				ret[i] = (T)newInst(si.getTypeByEDMTypeId(typeId), edmInsts[i]);
			}
		}
		else
		{
			TypeInfo ti = (TypeInfo)si.typesByFacade[typeof(T)];
			long[] edmInsts = edm.SelectInstances(modelId, ti.edmName,
				"", 0, subTypes ? EdmConstants.edmiLocalSelectInstancesOptions_SUBTYPES : 0);
			ret = new T[edmInsts.Length];
			// Without subtypes the type info is resolved once here; with subtypes it is looked up
			// per instance inside the loop.
			TypeInfo typeInfo = subTypes ? null : (TypeInfo)si.typesByFacade[typeof(T)];
			for (int i = 0; i < edmInsts.Length; i++)
			{
				if (subTypes)
				{
					long typeId = edm.GetInstanceType(edmInsts[i]);
					typeInfo = si.getTypeByEDMTypeId(typeId);
				}
				ret[i] = (T)newInst(typeInfo, edmInsts[i]);
			}
		}
		return ret;
	}

	/// <summary>
	/// Runs full validation of the whole model, or of one entity when `entity` is set. The returned
	/// id is read as a `validation_error` entity in the "EDM_ValidationResults" model of
	/// "SystemRepository". Success means its `errors` aggregate is empty.
	/// </summary>
	public static ValidationResult validate(Type schemaType, LocalEDMModel model,
		bool detailedResult, EntityType entity)
	{
		ValidationResultImpl res = new ValidationResultImpl();
		ModelType module = null;
		long validationErrors = (entity == null ? edm.ValidateModel(model.__getId(), null, EdmConstants.edmiValidateOptions_FULL_VALIDATION, 0, null) :
			edm.ValidateInstance(((LocalEDMObject)entity).__getId(), null, EdmConstants.edmiValidateOptions_FULL_VALIDATION, 0, null));
		Type ve_schema_type = Type.GetType("Melvedex.Express.schemas.edm_validation_result_schema.edm_validation_result_schema", false);
		// If the result schema type is not already resolvable by name, its assembly is loaded by
		// file name.
		if (ve_schema_type == null)
		{
			ve_schema_type = Assembly.LoadFrom("edm_validation_result_schema.dll").GetType("Melvedex.Express.schemas.edm_validation_result_schema.edm_validation_result_schema", true);
		}
		// With a wrapper, the connection tied to the result id is passed, so the results model
		// opens through the three-argument path on that connection.
		String conn = (edm is EdmWrapper ? ((EdmWrapper)edm).getConn(validationErrors) : null);

		module = ModelFactoryImpl.getInstance().getModelInstance(ve_schema_type
			, (conn == null ? new Object[] {"SystemRepository", "EDM_ValidationResults" } : new Object[] {conn, "SystemRepository", "EDM_ValidationResults" }));
		Type error_type = module.GetType().Assembly.GetType("Melvedex.Express.schemas.edm_validation_result_schema.validation_error", true);
		// The validation result id is used directly as the id of the error entity.
		res._validation_error_instance = (EntityType)fromId(module.getFacadeType(), error_type, null, validationErrors);
		Aggregate errors = (Aggregate)error_type.GetProperty("errors")
		.GetValue(res._validation_error_instance, null);
		res._success = errors.Length == 0;
		return res;
	}

	/// <summary>
	/// `modelId` holds the instance's own id, which the store uses with the attribute id to read
	/// the value. Unset attributes come back as null. The call fills `emptyTypeList` with the
	/// stored value's type ids, which the converter needs for SELECT types.
	/// </summary>
	public static Object getAttrValue(Type schemaType, LocalEDMObject __inst,
		string name, Type ptype)
	{
		long modelId = __inst.__getId();
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		TypeInfo ti = (TypeInfo)si.typesByFacade[((EntityType)__inst).getFacadeType()];
		long AttrId = si.getEDMAttrIdByAttr((AttrInfo)ti.getAttrByNameDeepMostChild(name), __inst.__getId());
		long[] emptyTypeList = new long[0];
		Object val = edm.GetAttrWithNull(modelId, AttrId, ref emptyTypeList);
		if (val == null) return null;
		return convertEdmValue2Object(si, ptype, val, emptyTypeList);
	}

	/// <summary>
	/// Branches on whether `ptype` is a type registered in the schema. Unregistered types are plain
	/// CLR values, aggregates or generic entities. Registered types are schema entities or defined
	/// types, handled in the second half.
	/// </summary>
	private static Object convertEdmValue2Object(SchemaInfo si, Type ptype, Object val, long[] typeList)
	{
		Object ret = null;
		if (!si.typesByFacade.ContainsKey(ptype))
		{
			if (typeof(Aggregate).IsAssignableFrom(ptype))
			{
				// For the bare `Aggregate` type the element type is unknown. The aggregate's own
				// model and schema are looked up, and the first registered aggregate info builds
				// the wrapper.
				if (typeof(Aggregate).Equals(ptype))
				{
					long modelIdAggr = edm.GetInstanceModel((long)val);
					LocalEDMModel modelAggr = (LocalEDMModel)modelsById[modelIdAggr];
					si = schemasByFacade.getSchemaType(((ModelType)modelAggr).getFacadeType());
					ret = si.aggrsByFacade.Values.First().newInst((long)val);
				}
				else
					ret = si.aggrsByFacade[ptype].newInst((long)val);
			}
			else if (typeof(EntityType).Equals(ptype))
			{
				long modelIdEnt = edm.GetInstanceModel((long)val);
				LocalEDMModel modelEnt = (LocalEDMModel)modelsById[modelIdEnt];
				si = schemasByFacade.getSchemaType(((ModelType)modelEnt).getFacadeType());
				long typeId = edm.GetInstanceType((long)val);
				ret = newInst(si.getTypeByEDMTypeId(typeId), val);
			}
			else if (typeof(bool?).IsAssignableFrom(ptype) || typeof(bool).IsAssignableFrom(ptype))
			{
				// Stored zero reads as false and any other number as true.
				ret = !((long)val == 0);
			}
			else if (typeof(LogicalType?).IsAssignableFrom(ptype))
			{
				// 2 reads as UNKNOWN, 0 as FALSE and any other value as TRUE; for example, 1 reads
				// as TRUE.
				ret = ((long)val == 2 ? LogicalType.UNKNOWN
					: ((long)val == 0 ? LogicalType.FALSE : LogicalType.TRUE));
			}
			else if (typeof(DateTime?).IsAssignableFrom(ptype))
			{//2001-29-01T23:59:59+0200
				// A packed value of 0 means no date and gives null.
				ret = (long)val == 0 ? null : (DateTime?)PackedDate2DateTime((long)val);
			}
			else if (Nullable.GetUnderlyingType(ptype) != null && Nullable.GetUnderlyingType(ptype).IsEnum)
			{
				// Nullable enums are stored as names and parsed without regard to case.
				ret = Enum.Parse(Nullable.GetUnderlyingType(ptype), (string)val, true);
			}
			else
				ret = val;
		}
		else
		{
			TypeInfo ti2 = (TypeInfo)si.typesByFacade[ptype];
			// For entity types the wrapper uses the stored concrete type, which may be a subtype
			// of `ptype`.
			if (!ti2.defType.HasValue)
			{
				long typeId = edm.GetInstanceType((long)val);
				ret = newInst(si.getTypeByEDMTypeId(typeId),
					val);
			}
			else if (ti2.defType == EDMDefinedTypeEnum.AGGREGATE)
			{
				// A defined aggregate wraps a new aggregate wrapper of its value type.
				ret = ti2.newInst(si.aggrsByFacade[ti2.defTypeValueType].newInst((long)val));
			}
			else if (ti2.defType == EDMDefinedTypeEnum.ENUMERATION)
			{
				ret = ti2.newInst(Enum.Parse(ti2.defTypeValueType, (string)val, true));
			}
			else if (ti2.defType == EDMDefinedTypeEnum.PRIMITIVE)
			{
				if (typeof(bool?).IsAssignableFrom(ti2.defTypeValueType)
					|| typeof(bool).IsAssignableFrom(ti2.defTypeValueType))
				{
					ret = ti2.newInst(!((long)val == 0));
				}
				else if (typeof(LogicalType?).IsAssignableFrom(ti2.defTypeValueType))
				{
					ret = ti2.newInst(((long)val == 2 ? LogicalType.UNKNOWN
						: ((long)val == 0 ? LogicalType.FALSE : LogicalType.TRUE)));
				}
				else if (typeof(DateTime?).IsAssignableFrom(ti2.defTypeValueType))
				{
					ret = ti2.newInst(PackedDate2DateTime((long)val));
				}
				else
				{
					ret = ti2.newInst(val);
				}
			}
			else if (ti2.defType == EDMDefinedTypeEnum.SELECT)
			{
				// `typeList` holds the stored value's type ids. An entity type id always becomes
				// the choice. A non-SELECT defined type replaces the current choice when nothing
				// is chosen yet or the new type is a subtype of the current one. A chosen defined
				// type is converted recursively as that type. Otherwise `val` is treated as an
				// instance id.
				ti2 = null;
				if (typeList != null)
					for (int ind = 0; ind < typeList.Length; ind++)
					{
						TypeInfo ti = si.getTypeByEDMTypeId(typeList[ind]);
						if (ti.defType == null ||
							((ti.defType != EDMDefinedTypeEnum.SELECT && (ti2 == null
							|| ti2.facade.IsAssignableFrom(ti.facade)))))
						{
							ti2 = ti;
						}
					}
				if (ti2 != null && ti2.defType.HasValue)
				{
					ret = convertEdmValue2Object(si, ti2.facade, val, null);
				}
				else
				{
					long typeId = edm.GetInstanceType((long)val);
					ret = newInst(si.getTypeByEDMTypeId(typeId),
						val);
				}
			}
		}
		return ret;
	}

	/// <summary>
	/// Adapter for the `Copying` delegate signature, which carries the model id as an object.
	/// </summary>
	private static bool isDifferentModelsObj(object val, object currModel)
	{
		return isDifferentModels(val, (long)currModel);

	}
	/// <summary>
	/// Any value that is not a `LocalEDMObject` counts as coming from a different model, so it gets
	/// copied.
	/// </summary>
	private static bool isDifferentModels(Object val, long currModel)
	{
		if (!(val is LocalEDMObject)) return true;
		long model = edm.GetInstanceModel(((LocalEDMObject)val).__getId());
		return (model != currModel);
	}
	/// <summary>
	/// Aggregates always go through `copyDeep`, while entities are copied only when they belong to
	/// another model. All other values come back unchanged with `RefStored` false. `copyDeep` sets
	/// `RefStored`; when it is true, callers skip their own write.
	/// </summary>
	private static object checkOrCloneObject(out bool RefStored, SchemaInfo si,
		Object val, Type ptype, LocalEDMObject parentEntityOrAggr,
		Object indexOrProperty)
	{
		long modelId = 0;
		bool makeCopy = false;
		bool copyOnlyContents = false;
		bool copyOnlyRef = false;
		if (val is Aggregate || val is DefinedTypeAggregate)
		{
			// `GetInstanceModel` takes the parent's id, which works for both an entity parent and
			// an aggregate parent.
			modelId = edm.GetInstanceModel(parentEntityOrAggr.__getId());
			makeCopy = true;
			Aggregate ag = (Aggregate)(val is Aggregate ? val : ((DefinedTypeAggregate)val).ValueAsObject);
			// A `DefaultObject` aggregate is copied by reference only. An aggregate already in the
			// target model has only its contents copied. A null `ValueAsObject` in a defined
			// aggregate counts as neither.
			copyOnlyRef = (ag is DefaultObject);
			copyOnlyContents = copyOnlyRef ||
				(ag != null && !isDifferentModels(ag, modelId));
		}
		else if (val is EntityType)
		{
			modelId = edm.GetInstanceModel(parentEntityOrAggr.__getId());
			makeCopy = isDifferentModels(val, modelId);
		}
		if (makeCopy)
		{
			IDictionary<object, object> resolvedOut = null;
			// A new model wrapper is built for the target model rather than taken from
			// `modelsById`, so the constructor runs on every copy.
			ConstructorInfo constructorm = si.impl.GetConstructor(new System.Type[] { typeof(long) });
			ModelType modelip = (ModelType)constructorm.Invoke(new object[] { modelId });
			val = Copying.copyDeep(out RefStored, si, modelip, val, ref resolvedOut,
				true, parentEntityOrAggr, indexOrProperty, _create,
				copyOnlyContents, copyOnlyRef ? isDifferentModelsObjDelegate : null,
				copyOnlyRef ? (object)modelId : null);
			return val;
		}
		else
		{
			RefStored = false;
			return val;
		}
	}

	/// <summary>
	/// Null unsets the attribute. Any other value is checked or copied, converted to its stored
	/// form, and written with the type list filled in during conversion. The value after any copy
	/// is returned, and callers should use it. `modelId` holds the instance's own id.
	/// </summary>
	public static Object setAttrValue(Type schemaType, LocalEDMObject __inst,
		string name, Object val, Type ptype)
	{
		long modelId = __inst.__getId();
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		TypeInfo ti = (TypeInfo)si.typesByFacade[((EntityType)__inst).getFacadeType()];
		long AttrId = si.getEDMAttrIdByAttr((AttrInfo)ti.getAttrByNameDeepMostChild(name), __inst.__getId());
		if (val == null)
		{
			edm.UnsetAttr(modelId, AttrId);
			return val;
		}
		// A local copy, so a SELECT conversion can replace it through the ref parameter without
		// touching the shared field.
		long[] typeList = emptyTypeList;
		bool RefStored = false;
		val = checkOrCloneObject(out RefStored, si, val, ptype, __inst, ti.getAttrByNameDeepMostChild(name).pi);
		if (RefStored) return val;
		Object val2 = convertObject2EdmValue(si, val, ptype, val.GetType(), ref typeList, __inst.__getId());
		edm.PutAttr(modelId, AttrId, val2, typeList);
		return val;
	}

	/// <summary>
	/// Mirrors `convertEdmValue2Object`: booleans are written as 2 or 0, logicals as 2, 0 or 1, and
	/// enums as names. Entities are written as their instance id. Aggregates cannot be written
	/// here; they are made with `createAttrAggr` or `createNestedAggr`. True is written as 2 and
	/// read back as true, because any nonzero number reads as true.
	/// </summary>
	public static Object convertObject2EdmValue(SchemaInfo si, Object val,
		Type ptype, Type valType, ref long[] typeList, long ID)
	{
		Object ret = null;
		if (!si.typesByFacade.ContainsKey(ptype))
		{
			if (typeof(Aggregate).IsAssignableFrom(ptype))
			{
				throw new Exception("Not allowed to set aggr: " + ptype);
			}
			else if (typeof(bool?).IsAssignableFrom(ptype))
			{
				ret = (long)(((bool?)val).Value ? 2 : 0);
			}
			else if (typeof(bool).IsAssignableFrom(ptype))
			{
				ret = (long)(((bool)val) ? 2 : 0);
			}
			else if (typeof(LogicalType?).IsAssignableFrom(ptype))
			{
				LogicalType? lt = ((LogicalType?)val);
				ret = (long)(LogicalType.UNKNOWN.Equals(lt) ? 2
					: (LogicalType.FALSE.Equals(lt) ? 0 : 1));
			}
			else if (typeof(DateTime?).IsAssignableFrom(ptype))
			{
				ret = DateTime2PackedDate((DateTime?)val);
			}
			else if (Nullable.GetUnderlyingType(ptype) != null && Nullable.GetUnderlyingType(ptype).IsEnum)
			{
				// Written as the enum name, which the reader parses back with `Enum.Parse`.
				ret = val.ToString();
			}
			else
				ret = val;
		}
		else
		{
			TypeInfo ti2 = (TypeInfo)si.typesByFacade[ptype];
			if (!ti2.defType.HasValue)
			{
				// An entity value is stored as its instance id.
				ret = ((LocalEDMObject)val).__getId();
			}
			else
			{
				if (ti2.defType == EDMDefinedTypeEnum.AGGREGATE)
				{
					throw new Exception("Not allowed to set defType aggr: " + ptype);
				}
				else if (ti2.defType == EDMDefinedTypeEnum.ENUMERATION)
				{
					ret = ((DefinedType)val).ValueAsObject.ToString();
				}
				else if (ti2.defType == EDMDefinedTypeEnum.PRIMITIVE)
				{
					if (typeof(bool?).IsAssignableFrom(ti2.defTypeValueType))
					{
						ret = (long)(((bool?)((DefinedType)val).ValueAsObject).Value
							? 2 : 0);
					}
					else if (typeof(bool).IsAssignableFrom(ti2.defTypeValueType))
					{
						ret = (long)(((bool)((DefinedType)val).ValueAsObject) ? 2 : 0);
					}
					else if (typeof(LogicalType?).IsAssignableFrom(ti2.defTypeValueType))
					{
						LogicalType? lt = ((LogicalType?)((DefinedType)val).ValueAsObject);
						ret = (long)(LogicalType.UNKNOWN.Equals(lt) ? 2
							: (LogicalType.FALSE.Equals(lt) ? 0 : 1));
					}
					else if (typeof(DateTime?).IsAssignableFrom(ti2.defTypeValueType))
					{
						ret = DateTime2PackedDate((DateTime?)((DefinedType)val).ValueAsObject);
					}
					else
					{
						ret = ((DefinedType)val).ValueAsObject;
					}
				}
				else if (ti2.defType == EDMDefinedTypeEnum.SELECT)
				{
					//check facade instance if not defined again
					ti2 = (TypeInfo)si.typesByFacade[val is EntityType ?
						((EntityType)val).getFacadeType() : ((DefinedType)val).getFacadeType()];
					if (ti2.defType.HasValue)
					{
						typeList = new long[] { si.getEDMTypeIdByType(ti2, ID) };
						ret = convertObject2EdmValue(si, val, ti2.facade, valType, ref typeList, ID);
					}
					else
					{
						ret = ((LocalEDMObject)val).__getId();
					}
				}
			}
		}
		return ret;
	}

	/// <summary>
	/// Creates an empty aggregate in the attribute and returns its wrapper. When `ptype` is a
	/// SELECT type, `facadeInstanceType` picks the member type and a typed aggregate is created.
	/// `createAttrElement` and the inverse helper use this instead of `setAttrValue`, which rejects
	/// aggregates.
	/// </summary>
	public static Object createAttrAggr(Type schemaType, LocalEDMObject __inst,
		string name, Type ptype, Type facadeInstanceType = null)
	{
		long modelId = __inst.__getId();
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		TypeInfo ti1 = si.typesByFacade.ContainsKey(ptype) ?
			(TypeInfo)si.typesByFacade[ptype] : null;
		Object val2 = null;
		long[] typeList = emptyTypeList;
		if (ti1 != null && ti1.defType == EDMDefinedTypeEnum.SELECT)
		{
			ti1 = (TypeInfo)si.typesByFacade[facadeInstanceType];
			typeList = new long[] { si.getEDMTypeIdByType(ti1, __inst.__getId()) };
		}
		TypeInfo ti = (TypeInfo)si.typesByFacade[((EntityType)__inst).getFacadeType()];
		long AttrId = si.getEDMAttrIdByAttr((AttrInfo)ti.getAttrByNameDeepMostChild(name), __inst.__getId());
		val2 = (typeList.Length == 0 ?
			edm.CreateAggr(modelId, AttrId) :
			edm.CreateTypedAggr(modelId, AttrId, typeList));
		return convertEdmValue2Object(si, ptype, val2, typeList);
	}

	/// <summary>
	/// `__inst` is the enclosing aggregate. Index -1 appends, which an Array does not allow; any
	/// other index creates the nested aggregate at that position. The typed variant gets the index
	/// directly.
	/// </summary>
	public static Object createNestedAggr(Type schemaType, LocalEDMObject __inst,
		int index, Type eltype, Type facadeInstanceType = null)
	{
		long modelId = __inst.__getId();
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		TypeInfo ti1 = si.typesByFacade.ContainsKey(eltype) ?
			(TypeInfo)si.typesByFacade[eltype] : null;
		Object val2 = null;
		long[] typeList = emptyTypeList;
		if (ti1 != null && ti1.defType == EDMDefinedTypeEnum.SELECT)
		{
			ti1 = (TypeInfo)si.typesByFacade[facadeInstanceType];
			typeList = new long[] { si.getEDMTypeIdByType(ti1, __inst.__getId()) };
		}
		// The check runs before anything is created in the store.
		if (index == -1 && ((Aggregate)(LocalEDMObject)__inst).getAggregateKind() == AggregateKind.Array)
			throw new Exception("Can't add to Array");
		val2 = (typeList.Length == 0 ?
			(index == -1 ? edm.CreateNestedAggr(modelId) : edm.CreateNestedAggrByIndex(modelId, index)) :
			edm.CreateNestedTypedAggr(modelId, typeList, index));
		return convertEdmValue2Object(si, eltype, val2, typeList);
	}
	public static long getAggrSize(LocalEDMObject __inst)
	{
		long ID = __inst.__getId();
		long size = edm.SizeOf(ID);
		return size;
	}
	/// <summary>
	/// The array's lower bound, narrowed to int.
	/// </summary>
	public static int getArrayBaseIndex(LocalEDMObject __inst)
	{
		long ID = __inst.__getId();
		int startIndex = (int)edm.GetLowerBound(ID);
		return startIndex;
	}
	/// <summary>
	/// The index goes to the store unchanged; an unset element yields null. The call fills
	/// `typeList` so SELECT elements resolve to their member type.
	/// </summary>
	public static object getAggrValue(Type schemaType, LocalEDMObject __inst,
		int index, Type eltype)
	{
		long aggr = __inst.__getId();
		long[] typeList = emptyTypeList;
		Object val = edm.GetAggrElementWithNull(aggr, index, ref typeList);
		if (val == null) return null;
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		return convertEdmValue2Object(si, eltype, val, typeList);
	}

	/// <summary>
	/// A null value unsets the slot in an Array, removes the element at the index in other kinds,
	/// and throws for index -1. Non-null values are checked or copied and converted like
	/// attributes. An append (-1) to an Array throws after conversion. For kinds other than List,
	/// -1 is passed to the store as -2.
	/// </summary>
	public static object setAggrValue(Type schemaType, LocalEDMObject __inst,
		int index, Object val, Type eltype)
	{
		long aggr = __inst.__getId();
		AggregateKind kind = ((Aggregate)(LocalEDMObject)__inst).getAggregateKind();
		if (val == null)
		{
			if (kind == AggregateKind.Array)
				edm.UnsetAggrByIndex(aggr, index);
			else if (index != -1)
				edm.Remove(aggr, index);
			else
				throw new Exception("Null can be set only into Array");
			return null;
		}

		long[] typeList = emptyTypeList;
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);

		bool RefStored = false;
		val = checkOrCloneObject(out RefStored, si, val, eltype, __inst, index);
		if (RefStored) return val;
		Object val2 = convertObject2EdmValue(si, val, eltype, val.GetType(), ref typeList, __inst.__getId());
		if (index == -1 && kind == AggregateKind.Array)
			throw new Exception("Can't add to Array");
		edm.edmiPutAggrByIndex(aggr, (index == -1 && kind != AggregateKind.List) ?
			-2 : index, val2, typeList);
		return val;
	}

	/// <summary>
	/// Dispatches on the requested element type. Aggregates are created in place and returned at
	/// once. Entities are created in the aggregate's model through `__refInstance`. Defined types
	/// are constructed empty. Any other type leaves `parent` null, which `setAggrValue` treats as
	/// unset or remove.
	/// </summary>
	public static Object createAggrElement(Type schemaType, LocalEDMObject __inst,
		int index, Type eltype, Type TT)
	{
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		Object parent = null;
		if (typeof(Aggregate).IsAssignableFrom(TT)
			|| typeof(DefinedTypeAggregate).IsAssignableFrom(TT))
			return createNestedAggr(schemaType, __inst, index, eltype, TT);
		else if (typeof(EntityType).IsAssignableFrom(TT))
			parent = create(schemaType, null, __inst, TT, null);
		else if (typeof(DefinedType).IsAssignableFrom(TT))
			parent = createDefinedType(TT);
		return setAggrValue(schemaType, __inst, index, parent, eltype);
	}

	/// <summary>
	/// Attribute counterpart of `createAggrElement`; a null `parent` makes `setAttrValue` unset the
	/// attribute.
	/// </summary>
	public static Object createAttrElement(Type schemaType, LocalEDMObject __inst,
		string name, Type ptype, Type TT)
	{
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		Object parent = null;
		if (typeof(Aggregate).IsAssignableFrom(TT)
			|| typeof(DefinedTypeAggregate).IsAssignableFrom(TT))
			return createAttrAggr(schemaType, __inst, name, ptype, TT);
		else if (typeof(EntityType).IsAssignableFrom(TT))
			parent = create(schemaType, null, __inst, TT, null);
		else if (typeof(DefinedType).IsAssignableFrom(TT))
			parent = createDefinedType(TT);
		return setAttrValue(schemaType, __inst, name, parent, ptype);
	}
	/// <summary>
	/// Depth-first walk through nested aggregates. For each non-aggregate element whose id equals
	/// `elID`, it appends a pair: the containing aggregate, then the element. `found` therefore
	/// always has an even length.
	/// </summary>
	private static void findRecursive(object aggr, long elID, IList<object> found)
	{
		aggr = aggr is DefinedTypeAggregate ? ((DefinedTypeAggregate)aggr).ValueAsObject : aggr;
		foreach (object o in (Aggregate)aggr)
		{
			if (o != null)
			{
				if (o is Aggregate || o is DefinedTypeAggregate)
				{
					findRecursive(o, elID, found);
				}
				else if (o != null)
				{
					if (((LocalEDMObject)o).__getId() == elID)
					{
						found.Add(aggr);
						found.Add(o);
					}
				}
			}
		}
	}
	/// <summary>
	/// Creates an entity of TT in the aggregate's model and links it through `setInverseAggrValue`.
	/// </summary>
	public static object createInverseAggrValue(Type schemaType,
		LocalEDMObject __aggr, int index, Type eltype, Type TT)
	{
		Object parent = create(schemaType, null, __aggr, TT, null);
		return setInverseAggrValue(schemaType, __aggr, index, parent, eltype);
	}
	/// <summary>
	/// The inverse aggregate is never written directly. The store reports the owning entity
	/// `parent` and the inverse attribute. An element already at `index` has its forward reference
	/// to `parent` cleared. The new element's forward attribute then points at `parent`, either set
	/// directly or appended to its aggregate.
	/// </summary>
	public static object setInverseAggrValue(Type schemaType,
		LocalEDMObject __aggr, int index, Object val, Type eltype)
	{
		long parent = 0;
		long edmInfoEDMAttrId = 0;
		long ret = edm.edmiGetAggrOwner(__aggr.__getId(), ref parent, ref edmInfoEDMAttrId);
		// The nonzero store code is put into the exception message.
		if (ret != 0) throw new Exception("setInverseAggrValue failed : " + ret);
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		object oldObj = index == -1 ? null : getAggrValue(schemaType, __aggr, index, eltype);
		// Null with index -1 throws. Null at an index only clears the link from the element
		// already there.
		if (val == null || oldObj != null)
		{
			if (index == -1)
				throw new Exception("Null can be set only into Array");

			if (oldObj != null)
			{
				TypeInfo ti = (TypeInfo)si.typesByFacade[((EntityType)oldObj).getFacadeType()];
				long typ = edm.GetInstanceType(parent);
				TypeInfo ti2 = si.getTypeByEDMTypeId(typ);
				AttrInfo attr = si.getAttrByEDMAttrId(edmInfoEDMAttrId);
				AttrInfo attrI = (AttrInfo)attr.isInverseFor;
				object oldValue = attrI.getValue(oldObj);
				if (oldValue != null && (oldValue is Aggregate || oldValue is DefinedTypeAggregate))
				{
					IList<object> found = new List<object>();
					findRecursive(oldValue, parent, found);
					// The trailing break ends the loop after the first pair, so only the first
					// matching slot in the first matching aggregate is set to null.
					for (int i = 0; i < found.Count / 2; i++)
					{
						Aggregate aggrFound = (Aggregate)found[i * 2];
						object valFound = found[i * 2 + 1];
						for (int j = 0, sz = aggrFound.Length; j < sz; j++)
						{
							if (valFound.Equals(aggrFound.getByIndex(j)))
							{
								aggrFound.setByIndex(j, null);
								break;
							}
						}
						break;
					}
				}
				else
					attrI.setValue(oldObj, null);
			}
		}
		if (val != null)
		{
			bool RefStored = false;
			// The copy flag is not consulted here; the value is then used as an entity either way.
			val = checkOrCloneObject(out RefStored, si, val, eltype, __aggr, (Object)null);
			TypeInfo ti = (TypeInfo)si.typesByFacade[((EntityType)val).getFacadeType()];
			long typ = edm.GetInstanceType(parent);
			TypeInfo ti2 = si.getTypeByEDMTypeId(typ);
			AttrInfo attr = si.getAttrByEDMAttrId(edmInfoEDMAttrId);
			AttrInfo attrI = (AttrInfo)attr.isInverseFor;
			// Forward attributes based on a SELECT are rejected before any change is made.
			if (attrI.isBasedOnSelectRecursive(si))
			{
				throw new Exception("Adding to inverse for SELECT attributes not supported: " + attr.parent.facade.Name + "." + attr.pi.Name);
			}
			Object oldValue = attrI.getValue(val);
			// `newVal` wraps the owner entity with its stored concrete type and becomes the value
			// written into the forward attribute.
			object newVal = newInst(ti2, parent);
			if (typeof(Aggregate).IsAssignableFrom(attrI.pi.PropertyType) || typeof(DefinedTypeAggregate).IsAssignableFrom(attrI.pi.PropertyType))
			{
				if (oldValue == null)
				{
					oldValue = createAttrAggr(si.facade, (LocalEDMObject)val, attrI.edmName, attrI.pi.PropertyType);
				}
				if (oldValue is DefinedTypeAggregate)
					oldValue = ((DefinedTypeAggregate)oldValue).ValueAsObject;
				// Descends through nested aggregate levels by their first element, creating one
				// when a level is empty, until it reaches an aggregate of plain elements. The
				// owner is appended there with index -1.
				while (typeof(Aggregate).IsAssignableFrom(((Aggregate)oldValue).ElementType))
				{
					object old = ((Aggregate)oldValue).Length == 0 ? null : ((Aggregate)oldValue).getByIndex(0);
					if (old == null)
					{
					old = createNestedAggr(si.facade, (LocalEDMObject)oldValue, -1, ((Aggregate)oldValue).ElementType);
					}
					oldValue = old;
				}
				((Aggregate)oldValue).setByIndex(-1, newVal);
			}
			else
				attrI.setValue(val, newVal);
		}
		return val;

	}

	/// <summary>
	/// For an entity target, `indexOrProperty` must be a `PropertyInfo` whose first custom
	/// attribute is an `EDMAttribute` giving the store name. For an aggregate target it is the int
	/// index.
	/// </summary>
	public static Object createElement(Type schemaType, Object instOrAggr,
		Object indexOrProperty, Type ptype, Type TT)
	{
		if (instOrAggr is EntityType)
		{
			string edmName = ((EDMAttribute)((PropertyInfo)indexOrProperty).GetCustomAttributes(false)[0]).name;
			return createAttrElement(schemaType, (LocalEDMObject)instOrAggr, edmName, ptype, TT);
		}
		else
			return createAggrElement(schemaType, (LocalEDMObject)instOrAggr, (int)indexOrProperty, ptype, TT);
	}

	/// <summary>
	/// Bound by reflection to the method named "createElement" and passed to `copyDeep` so copying
	/// can create elements. Renaming that method makes type initialization fail.
	/// </summary>
	public static readonly CommonImportExport.CreateElementDelegate _create=(CommonImportExport.CreateElementDelegate)
		Delegate.CreateDelegate(typeof(CommonImportExport.CreateElementDelegate), typeof(ModelFactoryImpl).GetMethod("createElement"));

	/// <summary>
	/// Flags combine the named bits; for example, zipped gives 0x00240100 and unzipped gives
	/// 0x00200100. A nonzero `rootid` afterwards throws; otherwise the method returns 1.
	/// </summary>
	public static int ImportXML(Type schemaType, LocalEDMModel model,
		string fileName, bool zipped, bool rawCompressed)
	{
		if (rawCompressed)
			throw new Exception("rawCompressed not supported");
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		int Data_FH_EACHTYPEINSEPARATEAGGREGATE = 0x00000100;
		int Data_FH_COMPRESSED = 0x00040000;
		int Data_FH_IFCXML2 = 0x00200000;
		int flags = (zipped ? Data_FH_COMPRESSED : 0) | Data_FH_IFCXML2
			| Data_FH_EACHTYPEINSEPARATEAGGREGATE;
		long deserr = 0;
		long rootid = 0;
		edm.ReadXMLFile(fileName, null, getRepositoryName(model.__getId()),
			getModelName(model.__getId()), null, null, si.edmName,
			(ulong)flags, ref deserr, ref rootid, model.__getId());
		if (rootid != 0)
			throw new Exception("ImportXML failed");
		return 1;
	}
	/// <summary>
	/// Only the compressed bit is set for export, with "IFCXML_ROOT" as the root name; a nonzero
	/// `rootid` throws.
	/// </summary>
	public static void ExportXML(Type schemaType, LocalEDMModel model,
		string fileName, bool zipped, bool rawCompressed)
	{
		if (rawCompressed)
			throw new Exception("rawCompressed not supported");
		int Data_FH_COMPRESSED = 0x00040000;
		int flags = (zipped ? Data_FH_COMPRESSED : 0);
		long deserr = 0;
		long rootid = 0;
		edm.WriteXMLFile(getRepositoryName(model.__getId()), getModelName(model.__getId()),
			null, null, "IFCXML_ROOT", fileName, null,
			(ulong)flags, ref deserr, ref rootid, model.__getId());
		if (rootid != 0)
			throw new Exception("ExportXML failed");
	}

	/// <summary>
	/// The STEP paths use a different compressed bit from the XML paths. This import checks no
	/// result and returns 1 whenever `ReadStepFile` returns without throwing.
	/// </summary>
	public static int ImportSTEP(Type schemaType, LocalEDMModel model,
		string fileName, bool zipped, bool rawCompressed)
	{
		if (rawCompressed)
			throw new Exception("rawCompressed not supported");
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
		int Data_FH_EACHTYPEINSEPARATEAGGREGATE = 0x00000100;
		int Data_FH_IFCXML2 = 0x00200000;
		int Data_FH_COMPRESSED = 0x20000000;
		int flags = (zipped ? Data_FH_COMPRESSED : 0) | Data_FH_IFCXML2
			| Data_FH_EACHTYPEINSEPARATEAGGREGATE;
		edm.ReadStepFile(fileName, null, null,
			getRepositoryName(model.__getId()), null, getModelName(model.__getId()),
			si.edmName, null, 0, flags, model.__getId());
		return 1;
	}
	public static void ExportSTEP(Type schemaType, LocalEDMModel model,
		string fileName, bool zipped, bool rawCompressed)
	{
		if (rawCompressed)
			throw new Exception("rawCompressed not supported");
		int Data_FH_COMPRESSED = 0x20000000;
		int flags = (zipped ? Data_FH_COMPRESSED : 0);
		long deserr = 0;
		long rootid = 0;
		// A nonzero `rootid` after writing is reported as failure.
		edm.WriteStepFile(getRepositoryName(model.__getId()), null,
			getModelName(model.__getId()), fileName, null, null,
			flags, 15L,
			ref deserr, ref rootid, model.__getId());
		if (rootid != 0)
			throw new Exception("ExportSTEP failed");
	}

	/// <summary>
	/// Reads the model's "Name" attribute in the store.
	/// </summary>
	private static String getModelName(long modelId)
	{
		long[] emptyTypeList = new long[0];
		return (String)edm.GetAttr(modelId, "Name", ref emptyTypeList);
	}

	/// <summary>
	/// Follows the model's "Rep" attribute to its repository, then reads that repository's "Name".
	/// </summary>
	private static String getRepositoryName(long modelId)
	{
		long[] emptyTypeList = new long[0];
		long repo_ipset = (long)edm.GetAttr(modelId, "Rep", ref emptyTypeList);
		return (String)edm.GetAttr(repo_ipset, "Name", ref emptyTypeList);
	}

	/// <summary>
	/// Zero and negative values give null. The bit layout from low to high is: second in 6 bits,
	/// minute in 6 bits, hour in 5 bits, day in 5 bits, month minus one in 4 bits, and year minus
	/// 1990 in the remaining bits. Example: 742096635 shifted right by 26 gives 11, so the year is
	/// 2001; the month bits are 0, so the month is January.
	/// </summary>
	private static DateTime? PackedDate2DateTime(long packed)
	{
		if (packed == 0 || packed < 0) return null;
		return new DateTime(
				(int)((packed >> 26) + 1990),
				  (int)(((packed >> 22) & 0xF) + 1),
					(int)((packed >> 17) & 0x1F),
					  (int)((packed >> 12) & 0x1F),
						(int)((packed >> 6) & 0x3F),
						(int)(packed & 0x3F
			)
		);
	}

	/// <summary>
	/// Null packs to 0, which reads back as null; anything below a second is dropped. Example:
	/// 2001-01-29 23:59:59 packs as
	/// (11&lt;&lt;26)|(0&lt;&lt;22)|(29&lt;&lt;17)|(23&lt;&lt;12)|(59&lt;&lt;6)|59 = 742096635.
	/// </summary>
	private static long DateTime2PackedDate(DateTime? unpacked)
	{
		if (unpacked == null) return 0;
		DateTime d = (DateTime)unpacked;
		return ((d.Year - 1990L) << 26)
			| ((d.Month - 1L) << 22)
				| ((long)d.Day << 17)
					| ((long)d.Hour << 12)
						| ((long)d.Minute << 6)
							| d.Second;
	}

	/// <summary>
	/// Every model and its repository are opened for writing before the write transaction starts.
	/// </summary>
	public static void start(IList<ModelType> models)
	{
		// Each model must be a `LocalEDMModel`. If a mode change throws, models opened earlier in
		// the loop stay read-write and no transaction starts.
		foreach (LocalEDMModel model in models)
		{
			long modelId = model.__getId();
			long[] emptyTypeList = new long[0];
			long repps = (long)edm.GetAttr(modelId, "Rep", ref emptyTypeList);
			edm.ChangeOpenMode(repps, EdmConstants.SdaiAccessMode_sdaiRW);
			edm.ChangeOpenMode(modelId, EdmConstants.SdaiAccessMode_sdaiRW);
		}
		edm.StartModelsWriteTransaction(models.Select(x => ((LocalEDMModel)x).__getId()).ToArray());
	}
	/// <summary>
	/// Commits the transactions of every listed model with a single `edm` call.
	/// </summary>
	public static void commit(IList<ModelType> models)
	{
		edm.CommitAllTransactions(models.Select(x => ((LocalEDMModel)x).__getId()).ToArray());
	}
	/// <summary>
	/// Aborts the transactions of every listed model with a single `edm` call.
	/// </summary>
	public static void rollback(IList<ModelType> models)
	{
		edm.AbortAllTransactions(models.Select(x => ((LocalEDMModel)x).__getId()).ToArray());
	}
	/// <summary>
	/// Shared transaction object handed out for this factory's models.
	/// </summary>
	public static readonly ModelType.ITransaction _ITransactionImpl = new ITransactionImpl();
}

}
