/*
 * Gives one shared factory that builds and caches one model per model type, plus static helpers
 * for creating instances. _getModelInstance looks the type up in modelsByType under a lock and
 * otherwise builds the model from the schema's impl type, so every caller gets the same model for
 * a type. create prefers a registered newInst, then the impl type's first constructor, then the
 * aggregate table, then the type's own first constructor. createElement, bound as _create, throws
 * NoWriteException.
 */
using System;
using System.Collections.Generic;
using Melvedex.Express.runtime.basetypes;
using System.Reflection;

namespace Melvedex.Express.runtime.impl.invalid {
public class ModelFactoryImpl : ModelFactory {
	protected static ModelFactoryImpl singleton = new ModelFactoryImpl();
	protected static SchemaInfoHolder<SchemaInfo> schemasByFacade = new SchemaInfoHolder<SchemaInfo>();
	/// <summary>
	/// This dictionary is static; _getModelInstance locks it.
	/// </summary>
	protected static Dictionary<Type, ModelType> modelsByType = new Dictionary<Type, ModelType>();

	protected ModelFactoryImpl() {
	}

	public static ModelFactory getInstance() {
		return singleton;
	}

	public T getModelInstance<T>(object[] _params) where T : ModelType {
		return (T)(object)getModelInstance(typeof(T), _params);
	}

	public ModelType getModelInstance(Type type, object[] _params) {
		return _getModelInstance(type, _params);
	}

	protected static ModelType _getModelInstance(Type type, object[] _params) {
		ModelType model = null;
		lock (modelsByType) {
			if (modelsByType.TryGetValue(type, out model))
				return model;
			SchemaInfo si = schemasByFacade.initOrGetSchemaType(type, "invalid");
			modelsByType.Add(type, model = (ModelType)si.impl.GetConstructor(new Type[0]).Invoke(new object[0]));
		}
		return model;
	}

	/// <summary>
	/// Bound by reflection to the public static createElement, so renaming that method or changing
	/// its signature makes the class fail to initialize.
	/// </summary>
	public static CommonImportExport.CreateElementDelegate _create = (CommonImportExport.CreateElementDelegate)Delegate.CreateDelegate(typeof(CommonImportExport.CreateElementDelegate), typeof(ModelFactoryImpl).GetMethod("createElement"));

	public static object create(Type schemaType, ModelType __model, Type type, object[] attributeValues) {
		SchemaInfo si = schemasByFacade.getSchemaType(schemaType);

		// actually created types
		TypeInfo ti = si.typesByFacade.ContainsKey(type) ? si.typesByFacade[type] : null;

		if (ti != null && ti.newInst != null) return ti.newInst.Invoke(null);

		if (ti != null && ti.impl != null) {
			// A constructor with parameters gets a single null argument; a parameterless one is
			// invoked with no arguments.
			ConstructorInfo ci = ti.impl.GetConstructors()[0];
			return ci.GetParameters().Length != 0
					? ci.Invoke(new object[] { null })
					: ci.Invoke(null);
		}
		if (typeof(Aggregate).IsAssignableFrom(type))
			return si.aggrsByFacade[type].newInst.Invoke(null);

		{
			ConstructorInfo ci = type.GetConstructors()[0];
			return ci.GetParameters().Length != 0
					? ci.Invoke(new object[] { null })
					: ci.Invoke(null);
		}
	}

	public static object createElement(Type schemaType, object instOrAggr, object indexOrProperty, Type ptype, Type TT) {
		throw new NoWriteException("Write operation on invalid instance");
	}
}
}
