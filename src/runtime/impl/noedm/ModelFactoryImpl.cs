/*
 * Keeps model objects and their entities in memory. Each model's ModelData holds a flat instance
 * set plus one bucket per exact type. Each entity's data is an object array: slot 0 is the owning
 * model, and slots 1..n hold attribute values in the order of TypeInfo.allImplAttrsMostChild.
 * Aggregates are ArrayList-based ListData or pre-sized ArrayData that remember their owning entity
 * and slot, so writes inside nested aggregates are booked against that top-level attribute.
 * Setters pass values through checkOrCloneObject, which deep-copies values from another model, and
 * then through DelInverse and AddInverse, which keep inverse aggregates on referenced entities in
 * step with forward references. With the LazyInverses option, inverse slots stay null until
 * getAttrValue fills them by scanning the model, and optional unique indexes map attribute values
 * to instances.
 */
using Melvedex.Express.runtime;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.runtime.impl;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melvedex.Express.runtime.impl.noedm
{
    /// <summary>
    /// Construction goes through the protected constructor, so callers outside a subclass use
    /// getInstance; the model-level work is done by static members that take the model, entity or
    /// aggregate to act on as a parameter.
    /// </summary>
    public  class ModelFactoryImpl : ModelFactory
    {

        protected ModelFactoryImpl()
        {
        }

        /// <summary>
        /// Single shared factory returned by getInstance; it carries no per-model state, which
        /// lives in each model's ModelData.
        /// </summary>
        protected static ModelFactoryImpl singleton = new ModelFactoryImpl();
        /// <summary>
        /// Schema metadata cache keyed by schema facade type and shared by every model in the
        /// process; _getModelInstance calls initOrGetSchemaType here, while the other members look
        /// schemas up with getSchemaType.
        /// </summary>
        protected static SchemaInfoHolder<SchemaInfo> schemasByFacade = new SchemaInfoHolder<SchemaInfo>();

        public static ModelFactory getInstance()
        {
            return singleton;
        }

        /// <summary>
        /// Generic convenience over the Type-based overload; the cast throws InvalidCastException
        /// if the object built for typeof(T) is not a T.
        /// </summary>
        public T getModelInstance<T>(object[] _params) where T : ModelType
        {
            return (T)getModelInstance(typeof(T), _params);
        }

        public ModelType getModelInstance(Type type, object[] _params)
        {
            return _getModelInstance(type, _params);
        }

        /// <summary>
        /// Builds a new model by resolving the schema info for the facade type and calling the
        /// implementation type's one-object constructor with a fresh ModelData, which then serves
        /// as that model's store of instances, options and indexes.
        /// </summary>
        protected static ModelType _getModelInstance(Type type, object[] _params)
        {
            ModelFactoryImpl.SchemaInfo si = schemasByFacade.initOrGetSchemaType(type, "noedm");

            ModelData instance = new ModelData();

            // GetConstructor yields null when the implementation has no public (object)
            // constructor, and the Invoke below then throws.
            ConstructorInfo ci =
                    si.impl.GetConstructor(new Type[] { typeof(object) });

            return (ModelType)ci.Invoke(new object[] { instance });
        }

        /// <summary>
        /// Changes one model-wide option by name; unknown names are ignored. Flags turn on only for
        /// a boxed true, so any other value, including null or the string "true", counts as false.
        /// </summary>
        public static void setOption(NoEDMObject __model, string name, object value)
        {
            ModelData data = ((ModelData)__model.__getData());

            if ("LazyInverses".Equals(name))
            {
                bool oldLazyInverses = data.__lazyInverses;
                // The flag is stored before BuildAllInverses runs, so the getAttrValue calls
                // inside it see eager mode and read stored slots without taking the lazy branch.
                data.__lazyInverses = true.Equals(value);

                // Turning LazyInverses on drops every inverse aggregate so getAttrValue can
                // rebuild them on demand; turning it off rebuilds all of them, but only if it was
                // on before. Setting true while already true runs RemoveAllInverses again and
                // drops any aggregates materialized since.
                if (data.__lazyInverses)
                    RemoveAllInverses(__model);
                else
                    if (oldLazyInverses == true)
                    BuildAllInverses(__model);
            }
            else if ("OnEntityCreate".Equals(name))
            {
                // A null value clears the listeners; a value that is not an IList of
                // OnEntityCreate throws InvalidCastException.
                data.__onEntityCreate = (IList<ModelType.OnEntityCreate>)value;
            }
            else if ("AllowIndexes".Equals(name))
            {
                data.__allowIndexes = true.Equals(value);
                // Turning indexes off discards every built UniqueIndex, and turning them on again
                // starts from an empty list, so selectInstancesByHashAttribute rebuilds indexes as
                // they are queried.
                if (!data.__allowIndexes)
                {
                    data.indexes = null;
                }
                else
                {
                    if (data.indexes == null)
                        data.indexes = new List<ModelFactoryImpl.UniqueIndex>();
                }
            }

        }

        /// <summary>
        /// Reads back the options stored by setOption; unknown names give null.
        /// </summary>
        public static object getOption(NoEDMObject __model, string name)
        {
            ModelData data = ((ModelData)__model.__getData());

            if ("LazyInverses".Equals(name))
            {
                // LazyInverses reports true or null, never false, whereas AllowIndexes reports a
                // boxed bool either way.
                return data.__lazyInverses ? true : (bool?)null;
            }
            else if ("OnEntityCreate".Equals(name))
            {
                return data.__onEntityCreate;
            }
            else if ("AllowIndexes".Equals(name))
            {
                return data.__allowIndexes;
            }

            return null;
        }

        /// <summary>
        /// Creates an entity of facade type in a model and registers it both in the flat instance
        /// set and in the bucket of its exact TypeInfo. attributeValues, when given, holds
        /// positional values for explicit attributes. Listeners registered under OnEntityCreate run
        /// last, after the attributes are set.
        /// </summary>
        public static object create(Type schemaType, NoEDMObject __model, NoEDMObject __refInstance, Type type, object[] attributeValues)
        {
            if (null == __model)
            {
                // With no model given, the model comes from the reference object: an aggregate
                // reaches its owner's model through ListData, while an entity keeps its model in
                // data slot 0.
                __model = __refInstance is Aggregate ? (NoEDMObject)((ListData)__refInstance.__getData()).__model : (NoEDMObject)((object[])__refInstance.__getData())[0];
            }

            ModelData data = (ModelData)(__model.__getData());

            SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
            TypeInfo ti = (TypeInfo)si.typesByFacade[type];
            // newInst is called with the model; getTypeInfo, delete and the inverse code later
            // read the model back from the instance's data slot 0.
            NoEDMObject inst = (NoEDMObject)ti.newInst.Invoke(__model);
            data.__instances.Add(inst);

            HashSet<NoEDMObject> tis;
            // Buckets are created on first use for each exact TypeInfo, so selectInstances without
            // subtypes finds an instance only under its own type.
            if (!data.__instancesByType.TryGetValue(ti, out tis))
                data.__instancesByType.Add(ti, tis = new HashSet<NoEDMObject>());
            tis.Add(inst);

            // With eager inverses, every inverse attribute gets an empty aggregate at once, in
            // slot i + 1 for attribute index i, so later AddInverse calls have a list to append
            // to; with lazy inverses these slots stay null.
            if (!data.__lazyInverses)
            {
                // create inverses
                int i, l;
                for (i = 0, l = ti.allImplAttrsMostChild.Length; i < l; i++)
                {
                    if (ti.allImplAttrsMostChild[i].isInverseFor != null)
                        createInverseAggr(si, inst, i + 1, ti.allImplAttrsMostChild[i].pi.PropertyType);
                }

            }

            if (null != attributeValues)
            {

                int n = 0;
                // The chain from the created type up through its parents is collected into this
                // fixed array of 100 entries, most-derived first.
                TypeInfo[] list = new TypeInfo[100];

                TypeInfo superT = ti;
                do
                {
                    list[n] = superT;
                    superT = (TypeInfo)superT.parent;
                    n++;

                } while (null != superT);

                int idx = 0;
                // Walking the chain backwards sets the root type's attributes first, so
                // attributeValues runs from the root down to the created type. Derived, inverse
                // and redeclaring attributes, and those redeclared as derived in the created type,
                // take no position. Example: root R declares a and inverse inv, child C declares
                // b; attributeValues is then [a, b], and inv takes no slot.
                for (n = n - 1; n >= 0; n--)
                {
                    for (int i = 0, l = list[n].attrs.Length; i < l; i++)
                    {
                        AttrInfo ai = list[n].attrs[i];
                        if (ai.isDerivedBy == null && ai.isInverseFor == null
                            && ai.isRedeclarationOf == null
                            && !ai.redeclaredAsDerivedIn(type))
                        {
                            // A null entry leaves the attribute unset but still uses up its
                            // position, since idx advances either way.
                            if (attributeValues[idx] != null)
                                ai.setValue(inst, attributeValues[idx]);
                            idx++;
                        }
                    }


                }
            }


            if (null != data.__onEntityCreate)
            {
                // Listeners are called in list order with the schema type, the requested facade
                // type and the new entity.
                foreach (ModelType.OnEntityCreate l in data.__onEntityCreate)
                {
                    l.entityCreated(schemaType, type, (EntityType)inst);
                }
            }
            return inst;
        }

        /// <summary>
        /// Clears only the two instance collections; the entities' data arrays and the model's
        /// indexes list are not changed here.
        /// </summary>
        public static void deleteAll(Type schemaType, NoEDMObject __model)
        {
            ModelData data = (ModelData)(__model.__getData());
            data.__instances.Clear();
            data.__instancesByType.Clear();
        }

        /// <summary>
        /// Removes an entity from its model and erases references to it held in other entities'
        /// explicit attributes. An entity that its model's set does not contain is left as it is.
        /// </summary>
        public static void delete(NoEDMObject __inst)
        {
            NoEDMObject __model = (NoEDMObject)((object[])__inst.__getData())[0];
            HashSet<NoEDMObject> insts = ((ModelData)(__model.__getData())).__instances;

            if (insts.Contains(__inst))
            {
                // The TypeInfo is looked up before slot 0 is cleared, because getTypeInfo finds
                // the schema through the model stored there.
                TypeInfo ti = getTypeInfo(__inst);
                ((object[])__inst.__getData())[0] = null;
                // Slot 0 has just been cleared, detaching the entity from its model before it is
                // removed from both collections.
                insts.Remove(__inst);
                ((ModelData)(__model.__getData())).__instancesByType[ti].Remove(__inst);

                // delete foreign substructure
                if (ti.externalRefs != null)
                {
                    // externalRefs holds the explicit attributes whose value type resolves to this
                    // entity type, as collected by the SchemaInfo constructor; each instance of
                    // such an attribute's declaring type is checked.
                    foreach (AttrInfo ai in ti.externalRefs)
                    {
                        Type filterT = ai.parent.facade;

                        // The slot index comes from the declaring type's TypeInfo and is used on
                        // instances of that type and of its subtypes alike.
                        int i = ((TypeInfo)ai.parent).GetAttrImplIndexByName(ai.edmName);

                        foreach (object inst in insts.Where(x => filterT.IsInstanceOfType(x)))
                        {
                            // A direct reference in the slot is set to null. Any other value goes
                            // to eraseAllEqual, which searches aggregate trees and ignores null or
                            // a different single entity.
                            object va = getAttrValue(((ModelType)__model).getFacadeType(), (NoEDMObject)inst, i, ai.pi.PropertyType);
                            if (va == __inst)
                                ((object[])((NoEDMObject)inst).__getData())[i] = null;
                            else
                                eraseAllEqual(va, __inst);

                        }
                    }
                }

            }
        }

        /// <summary>
        /// Removes every occurrence of an entity from an aggregate tree, unwrapping a defined-type
        /// aggregate first.
        /// </summary>
        private static void eraseAllEqual(object __aggrOrInst, NoEDMObject __inst)
        {
            if (__aggrOrInst != null)
            {
                if (__aggrOrInst is Aggregate || __aggrOrInst is DefinedTypeAggregate)
                {
                    if (__aggrOrInst is DefinedTypeAggregate)
                        __aggrOrInst = (NoEDMObject)(((DefinedTypeAggregate)__aggrOrInst).ValueAsObject);

                    ListData l = (ListData)((NoEDMObject)__aggrOrInst).__getData();

                    // Matching elements are removed in place, and i steps back so the element that
                    // shifts into position i is still checked; an array keeps the slot, set to
                    // null. Nested aggregates are searched recursively.
                    for (int i = 0; i < l.Count; i++)
                    {
                        // Non-entity elements, including null slots and nested aggregates, go to
                        // the recursive call, which ignores null and anything that is not an
                        // aggregate.
                        if (!(l[i] is EntityType))
                            eraseAllEqual(l[i], __inst);
                        else if (l[i] == __inst && ((Aggregate)__aggrOrInst).getAggregateKind() == AggregateKind.Array)
                            l[i] = null;
                        else if (l[i] == __inst)
                        {
                            l.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a defined-type value with its public parameterless constructor; GetConstructor
        /// gives null when there is none, and Invoke then throws.
        /// </summary>
        public static object createDefinedType(Type type)
        {
            return type.GetConstructor(new Type[] { }).Invoke(new object[] { });
        }

        /// <summary>
        /// Finds the instance of type whose attribute attrName equals value. Without indexes, it
        /// scans every instance and uses Single, which throws when there is no match or more than
        /// one. With indexes, it returns null when nothing matches, and among equal values the
        /// instance indexed last wins.
        /// </summary>
        public static object selectInstancesByHashAttribute(Type schemaType, NoEDMObject __model, Type type, string attrName, object value)
        {

            SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
            TypeInfo ti = (TypeInfo)si.typesByFacade[type];
            int attrIndex = ti.GetAttrImplIndexByName(attrName);

            ModelData modelData = (ModelData)__model.__getData();

            if (!modelData.__allowIndexes)
            {
                HashSet<NoEDMObject> insts = modelData.__instances;
                return insts.Where(x => (type.IsInstanceOfType(x) && value.Equals(((object[])x.__getData())[attrIndex]))).Single();
            }

            ModelFactoryImpl.UniqueIndex uniqueIndex = null;
            int j, l;
            // An index built for a type also serves queries on its subtypes, because the test is
            // that the index facade is assignable from the requested type; attribute names are
            // compared exactly here.
            for (j = 0, l = modelData.indexes.Count; j < l; j++)
            {
                ModelFactoryImpl.UniqueIndex x = modelData.indexes[j];
                if (x.__uniqueFacade.IsAssignableFrom(type))
                {
                    if (attrName.Equals(x.__uniqueAttrName))
                    {
                        uniqueIndex = x;
                        break;
                    }
                }
            }

            // On the first query for a type and attribute, every instance of the type and its
            // subtypes with a non-null value is entered, later ones overwriting earlier ones with
            // the same value. After that, setAttrValue calls with hashed set update the entry.
            if (uniqueIndex == null)
            {
                uniqueIndex = new UniqueIndex();
                uniqueIndex.__uniqueAttrName = attrName;
                uniqueIndex.__uniqueFacade = type;
                uniqueIndex.__uniqueType = ti;
                uniqueIndex.__uniqueAttr = attrIndex;

                uniqueIndex.__uniqueIndex = new Dictionary<object, NoEDMObject>();
                foreach (NoEDMObject o in selectInstances(si, ti, modelData, true))
                {
                    object val = ((object[])o.__getData())[attrIndex];
                    if (val != null)
                        uniqueIndex.__uniqueIndex[val] = o;
                }

                modelData.indexes.Add(uniqueIndex);
            }

            NoEDMObject searched;
            // The dictionary lookup uses the value's Equals and GetHashCode, so a value object
            // with equal content finds the entry.
            if (uniqueIndex.__uniqueIndex.TryGetValue(value, out searched))
            {
                return searched;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the instances of T as a deferred LINQ sequence, so the result reflects the model
        /// when it is enumerated. If EntityType itself can be assigned to T, as for EntityType or
        /// object, every instance is returned without consulting the schema.
        /// </summary>
        public static IEnumerable<T> selectInstances<T>(Type schemaType, NoEDMObject __model, bool subTypes)
        {
            HashSet<NoEDMObject> insts = ((ModelData)__model.__getData()).__instances;
            IDictionary<TypeInfo, HashSet<NoEDMObject>> __instancesByType = ((ModelData)__model.__getData()).__instancesByType;


            if (typeof(T).IsAssignableFrom(typeof(EntityType)))
                return insts.Cast<T>();

            SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
            TypeInfo ti = (TypeInfo)si.typesByFacade[typeof(T)];
            if (subTypes)
            {
                LinkedList<LinkedList<Melvedex.Express.runtime.impl.TypeInfo>> list = null;
                // getAllChildRec fills a list of TypeInfo groups. Flattening it and looking up
                // each type's bucket gives the union of those types' instances, with noObjs used
                // for types that have no bucket yet.
                TypeInfo.getAllChildRec(ti, ref list);

                return list.SelectMany(x => x).SelectMany(
                    y =>
                    {
                        HashSet<NoEDMObject> v;
                        return __instancesByType.TryGetValue((TypeInfo)y, out v) ? v : noObjs;
                    }
                    ).Cast<T>();
            }
            else
            {
                // Without subtypes only the exact type's bucket is used, so instances of subtypes
                // are left out.
                return (__instancesByType.ContainsKey(ti) ? __instancesByType[ti] : noObjs).Cast<T>();
            }
        }

        /// <summary>
        /// Untyped twin of the generic overload, working from an already resolved SchemaInfo and
        /// TypeInfo; selectInstancesByHashAttribute uses it to fill a new unique index.
        /// </summary>
        private static IEnumerable selectInstances(SchemaInfo si, TypeInfo ti, ModelData modelData, bool subTypes)
        {
            IDictionary<TypeInfo, HashSet<NoEDMObject>> __instancesByType = modelData.__instancesByType;

            if (ti.facade.IsAssignableFrom(typeof(EntityType)))
                return modelData.__instances;

            if (subTypes)
            {
                LinkedList<LinkedList<Melvedex.Express.runtime.impl.TypeInfo>> list = null;
                TypeInfo.getAllChildRec(ti, ref list);

                return list.SelectMany(x => x).SelectMany(
                    y =>
                    {
                        HashSet<NoEDMObject> v;
                        return __instancesByType.TryGetValue((TypeInfo)y, out v) ? v : noObjs;
                    }
                    );
            }
            else
            {
                return __instancesByType.ContainsKey(ti) ? __instancesByType[ti] : noObjs;
            }
        }

        /// <summary>
        /// Evaluates a derived attribute from its text. Supported forms are an integer literal or a
        /// dotted attribute path with optional [n] indexes, either of them optionally wrapped in
        /// SIZEOF( ) or HIINDEX( ). Anything still containing '(', '|', ',' or '&lt;' after
        /// unwrapping throws. An attribute that is not derived falls back to its stored value after
        /// a console debug line.
        /// </summary>
        public static object getAttrValueDerived(Type schemaType, NoEDMObject __inst, String attr, Type ptype)
        {
            TypeInfo ti = getTypeInfo(__inst);
            AttrInfo ai = ti.getAttrByNameDeepMostChild(attr);
            if (ai.isDerivedBy == null)
            {
                System.Console.WriteLine("DEBUG: nested derived or wrong call to Derived: " + ti.facade.Name + "." + ai.pi.Name);
                int attrIndex = ti.GetAttrImplIndexByName(attr);
                return getAttrValue(schemaType, __inst, attrIndex, ptype);
            }
            else
            {
                string expression = ai.isDerivedBy.Trim();
                bool HIINDEX = false;
                bool SIZEOF = false;

                if (expression.StartsWith("HIINDEX("))
                {
                    HIINDEX = true;
                    // The argument runs up to the last ')', so "HIINDEX( pts )" leaves "pts".
                    expression = expression.Substring("HIINDEX(".Length, expression.LastIndexOf(')') - "HIINDEX(".Length).Trim();
                }
                if (expression.StartsWith("SIZEOF("))
                {
                    SIZEOF = true;
                    expression = expression.Substring("SIZEOF(".Length, expression.LastIndexOf(')') - "SIZEOF(".Length).Trim();
                }

                // Only simple, end value expressions are supported
                if (!(
                    expression.Contains(@"(") ||
                    expression.Contains(@"|") ||
                    expression.Contains(@",") ||
                    expression.Contains(@"<")
                   ))
                {

                    // splits the path or constant to it's components
                    object value = null;
                    // A leading digit marks an integer literal parsed as long, so "10" becomes
                    // 10L.
                    if (char.IsDigit(expression[0]))
                    {
                        value = long.Parse(expression);
                    }
                    else
                    {
                        string[] tokens = expression.Split('.');
                        TypeInfo curTi = ti;
                        value = __inst;
                        // Each path step reads through getAttrValueDerived again, so derived
                        // intermediate attributes are evaluated and stored ones are read directly.
                        // The walk stops as soon as a step yields null, and the result is then
                        // null.
                        for (int i = 0; (value != null) && (i < tokens.Length); i++)
                        {
                            // A step such as "pts[2]" gives attribute name "pts" and index 2,
                            // which goes to the aggregate's getByIndex after any defined-type
                            // aggregate is unwrapped.
                            int arri = tokens[i].IndexOf('[') == -1 ? -1 : int.Parse(tokens[i].Substring(tokens[i].IndexOf('[') + 1, tokens[i].IndexOf(']') - tokens[i].IndexOf('[') - 1).Trim());
                            string attrName = arri == -1 ? tokens[i] : tokens[i].Substring(0, tokens[i].IndexOf('[')).Trim();
                            AttrInfo lai = curTi.getAttrByNameDeepMostChild(attrName);
                            value = getAttrValueDerived(schemaType, (NoEDMObject)value, attrName, lai.pi.PropertyType);
                            if ((value != null) && arri != -1)
                            {
                                if (value is DefinedTypeAggregate)
                                    value = ((DefinedTypeAggregate)value).ValueAsObject;
                                value = ((Aggregate)value).getByIndex(arri);
                            }
                            // The current TypeInfo follows each entity reached, so the next name
                            // is resolved against that entity's runtime type.
                            if ((value != null) && (value is EntityType))
                            {
                                curTi = (TypeInfo)getTypeInfo((NoEDMObject)value);
                            }
                        }

                    }

                    if (value != null)
                        if (HIINDEX || SIZEOF)
                        {
                            if (value is DefinedTypeAggregate)
                                value = ((DefinedTypeAggregate)value).ValueAsObject;

                            // SIZEOF gives the aggregate's Length. HIINDEX gives the upper bound
                            // of an array and the Length of anything else. Example: an array
                            // bounded 1 to 5 gives HIINDEX 5, and a list of 3 elements gives 3 for
                            // either function.
                            if (SIZEOF)
                                value = (long)(((Aggregate)value).Length);
                            else
                            {
                                ListData ld = (ListData)((NoEDMObject)value).__getData();
                                value = ld is ArrayData ? (long)(ld.__bounds.high) : (long)((Aggregate)value).Length;
                            }
                        }


                    // A result that cannot be assigned to the property type is converted: for a
                    // nullable type by Convert.ChangeType to the underlying type, otherwise by a
                    // constructor of the property type that takes the result's type.
                    if (value != null && !(ptype.IsAssignableFrom(value.GetType())))
                    {
                        Type vtype = Nullable.GetUnderlyingType(ptype);
                        if (vtype != null)
                        {
                            if (!vtype.IsAssignableFrom(value.GetType()))
                                value = System.Convert.ChangeType(value, vtype);
                        }
                        else
                        {
                            ConstructorInfo ci = ptype.GetConstructor(new Type[] { value.GetType() });
                            value = ci.Invoke(new object[] { value });
                        }
                    }

                    return value;
                }
                else
                    throw new Exception("This derived attribute is not implemented.");
            }
        }

        /// <summary>
        /// Reads the raw value in slot attr. Under LazyInverses, a null inverse slot is
        /// materialized here: a new aggregate is stored in the slot and filled with every instance
        /// whose forward attribute refers to this entity, directly or inside aggregates. Later
        /// reads return the stored aggregate.
        /// </summary>
        public static object getAttrValue(Type schemaType, NoEDMObject __inst, int attr, Type ptype)
        {
            Object val = (((object[])__inst.__getData())[attr]);
            if (val == null && ((ModelData)((NoEDMModel)((object[])__inst.__getData())[0]).__getData()).__lazyInverses)
            {
                SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
                TypeInfo ti = (TypeInfo)si.typesByFacade[(((EntityType)__inst).getFacadeType())];
                // attr - 1 turns the 1-based slot number into the index of the attribute array.
                if (ti.allImplAttrsMostChild[attr - 1].isInverseFor != null)
                {
                    Aggregate l = (Aggregate)createInverseAggr(si, __inst, attr,
                              ti.allImplAttrsMostChild[attr - 1].pi.PropertyType);


                    HashSet<NoEDMObject> insts = ((ModelData)((NoEDMModel)((object[])__inst.__getData())[0]).__getData()).__instances;
                    Type filterT = ti.allImplAttrsMostChild[attr - 1].isInverseFor.parent.facade;
                    int i = ((TypeInfo)ti.allImplAttrsMostChild[attr - 1].isInverseFor.parent).GetAttrImplIndexByName(ti.allImplAttrsMostChild[attr - 1].isInverseFor.edmName);

                    // The whole instance set is scanned, so the first read of each lazy inverse
                    // costs time in proportion to the model's size.
                    foreach (object inst in insts.Where(x => filterT.IsInstanceOfType(x)))
                    {
                        object va = getAttrValue(schemaType, (NoEDMObject)inst, i, ti.allImplAttrsMostChild[attr - 1].isInverseFor.pi.PropertyType);
                        if (containsOrEqual(va, __inst))
                        {
                            ListData ld = (ListData)((NoEDMObject)l).__getData();
                            ld.Add(inst);
                        }
                    }

                    val = l;
                }

            }
            return val;
        }

        /// <summary>
        /// True when the value is this entity, by reference, or an aggregate tree containing it;
        /// null gives false.
        /// </summary>
        private static bool containsOrEqual(object __aggrOrInst, NoEDMObject __inst)
        {
            if (__aggrOrInst != null)
            {
                if (__aggrOrInst is Aggregate || __aggrOrInst is DefinedTypeAggregate)
                {
                    if (__aggrOrInst is DefinedTypeAggregate)
                        __aggrOrInst = (NoEDMObject)(((DefinedTypeAggregate)__aggrOrInst).ValueAsObject);

                    foreach (object o in (Aggregate)__aggrOrInst)
                    {
                        if ((o is NoEDMObject || o is DefinedTypeAggregate) && containsOrEqual(o, __inst))
                        {
                            return true;
                        }
                    }
                }
                else if (__aggrOrInst == __inst)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves an entity's TypeInfo through the schema of the model in its slot 0, so the
        /// entity must still belong to a model.
        /// </summary>
        private static TypeInfo getTypeInfo(NoEDMObject __inst)
        {
            SchemaInfo si = schemasByFacade.getSchemaType(((ModelType)((object[])__inst.__getData())[0]).getFacadeType());
            TypeInfo ti = (TypeInfo)si.typesByFacade[(((EntityType)__inst).getFacadeType())];
            return ti;
        }

        /// <summary>
        /// Adds __instWithAttr to the inverse aggregates of the entity it now refers to through
        /// slot attr. usedInInverseAttrs is read from the attribute's most-parent declaration.
        /// Entries are appended as they come, so referring to the same entity twice adds it twice.
        /// </summary>
        private static void AddInverse(NoEDMObject __instWithAttr, int attr, NoEDMObject __instWithInv)
        {
            if (!(__instWithInv is EntityType))
                throw new Exception("AddInverse called with non-entity: " + __instWithInv);

            TypeInfo ti = getTypeInfo(__instWithAttr);

            // for each attributes where inverse is used for the attr
            if (ti.allImplAttrsMostParent[attr - 1].usedInInverseAttrs != null)
            {
                object[] instData = (object[])__instWithInv.__getData();
                foreach (AttrInfo ai in ti.allImplAttrsMostParent[attr - 1].usedInInverseAttrs)
                {
                    // check if this attribute`s type is derived from the parent of the found attribute
                    if (ai.parent.facade.IsInstanceOfType(__instWithInv))
                    {
                        // The inverse slot index is resolved on the inverse's declaring TypeInfo
                        // and then used on the referenced entity, which may be of a subtype.
                        int invAttrIdx = ((TypeInfo)ai.parent).GetAttrImplIndexByName(ai.edmName);

                        Aggregate aggr = (Aggregate)instData[invAttrIdx];
                        // it will be null in case of lazyinverses=true
                        if (aggr != null)
                        {
                            ListData ld = (ListData)((NoEDMObject)aggr).__getData();
                            ld.Add(__instWithAttr);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Runs when LazyInverses is switched on. Every inverse aggregate is detached from its
        /// owner by clearing ListData.__inst, emptied, and its slot set to null, so later reads go
        /// through the lazy branch of getAttrValue.
        /// </summary>
        public static void RemoveAllInverses(NoEDMObject __model)
        {
            ModelData modelData = (ModelData)__model.__getData();
            HashSet<NoEDMObject> insts = modelData.__instances;

            SchemaInfo si = schemasByFacade.getSchemaType(((ModelType)__model).getFacadeType());
            foreach (NoEDMObject inst in insts)
            {
                TypeInfo ti = (TypeInfo)si.typesByFacade[((EntityType)inst).getFacadeType()];
                for (int i = 0, l = ti.allImplAttrsMostChild.Length; i < l; i++)
                {
                    if (ti.allImplAttrsMostChild[i].isInverseFor != null)
                    {
                        // Slot i + 1 holds attribute i, matching the layout of
                        // allImplAttrsMostChild.
                        NoEDMObject aggr = (NoEDMObject)((object[])inst.__getData())[i + 1];
                        if (aggr != null)
                        {
                            ListData ld = (ListData)aggr.__getData();
                            ld.__inst = null;
                            ld.Clear();
                        }
                        ((object[])inst.__getData())[i + 1] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds all inverse aggregates from forward references when LazyInverses is switched
        /// off. The first pass appends each instance to the inverse aggregate of every entity it
        /// refers to through an attribute used by an inverse, creating the aggregate when missing.
        /// The second pass gives every inverse slot still null an empty aggregate, so no inverse
        /// slot is left null.
        /// </summary>
        public static void BuildAllInverses(NoEDMObject __model)
        {

            ((ModelType)__model).getFacadeType();
            SchemaInfo si = schemasByFacade.getSchemaType(((ModelType)__model).getFacadeType());

            HashSet<NoEDMObject> insts = ((ModelData)__model.__getData()).__instances;
            foreach (NoEDMObject inst in insts)
            {

                TypeInfo ti = (TypeInfo)si.typesByFacade[((EntityType)inst).getFacadeType()];
                foreach (AttrInfo attrRef in ti.allImplAttrsMostParent)
                {
                    if (attrRef.usedInInverseAttrs != null)
                    {
                        // The slot is found by the attribute's name in this instance's own
                        // TypeInfo.
                        Object attrValue = getAttrValue(((ModelType)__model).getFacadeType(), inst, ti.GetAttrImplIndexByName(attrRef.edmName), attrRef.pi.PropertyType);
                        if (attrValue != null)
                        {
                            foreach (AttrInfo attrRefInv in attrRef.usedInInverseAttrs)
                            {
                                int invAttrIdx = ((TypeInfo)attrRefInv.parent).GetAttrImplIndexByName(attrRefInv.edmName);
                                _BuildAllInverses(si, inst, attrValue,
                                        attrRefInv.parent.facade, invAttrIdx, attrRefInv);
                            }
                        }
                    }
                }
            }


            foreach (NoEDMObject inst in insts)
            {
                TypeInfo ti = (TypeInfo)si.typesByFacade[((EntityType)inst).getFacadeType()];
                for (int i = 0, l = ti.allImplAttrsMostChild.Length; i < l; i++)
                {
                    if (ti.allImplAttrsMostChild[i].isInverseFor != null)
                    {
                        NoEDMObject attr = (NoEDMObject)((object[])inst.__getData())[i + 1];
                        if (attr == null) // create empty
                            createInverseAggr(si, inst, i + 1, ti.allImplAttrsMostChild[i].pi.PropertyType);
                    }
                }
            }
        }

        /// <summary>
        /// Walks a forward value through aggregates and defined-type aggregates. For each entity of
        /// targetType, it appends inst to that entity's inverse slot attrRefIdx, first creating the
        /// aggregate if the slot is empty; entities of other types are ignored.
        /// </summary>
        private static void _BuildAllInverses(SchemaInfo si, NoEDMObject inst,
                Object __aggrOrInst, Type targetType, int attrRefIdx, AttrInfo attrRef)
        {
            if (__aggrOrInst != null)
            {
                if (__aggrOrInst is Aggregate || __aggrOrInst is DefinedTypeAggregate)
                {
                    if (__aggrOrInst is DefinedTypeAggregate)
                        __aggrOrInst = ((DefinedTypeAggregate)__aggrOrInst).ValueAsObject;

                    ListData l = (ListData)((NoEDMObject)__aggrOrInst).__getData();

                    foreach (Object o in l)
                    {
                        if (o is NoEDMObject
                                || o is DefinedTypeAggregate)
                        {
                            _BuildAllInverses(si, inst, o, targetType, attrRefIdx, attrRef);
                        }
                    }
                }
                else if (targetType.IsInstanceOfType(__aggrOrInst))
                {
                    object[] val = (object[])((NoEDMObject)__aggrOrInst).__getData();
                    Aggregate aggr = (Aggregate)val[attrRefIdx];
                    if (aggr == null)
                        aggr = (Aggregate)createInverseAggr(si,
                                (NoEDMObject)__aggrOrInst, attrRefIdx,
                                attrRef.pi.PropertyType);
                    ListData ld;
                    ld = (ListData)((NoEDMObject)aggr).__getData();
                    ld.Add(inst);
                }
            }
        }

        /// <summary>
        /// Builds an empty inverse aggregate for slot attr and stores it there, replacing whatever
        /// the slot held. ArrayData or ListData is chosen from the AggrInfo of the property type,
        /// with bounds taken from the attribute's boundsList. The data keeps the entity and slot,
        /// which setAggrValue later uses for inverse updates.
        /// </summary>
        private static Object createInverseAggr(SchemaInfo __si, NoEDMObject __inst, int attr, Type ptype)
        {
            NoEDMObject __model = (NoEDMObject)((object[])__inst.__getData())[0];

            AggrInfo ai = __si.aggrsByFacade[ptype];
            Bounds __bo = ((TypeInfo)__si.typesByFacade[(((EntityType)__inst).getFacadeType())]).allImplAttrsMostChild[attr - 1].boundsList;

            ListData impl = ai.kind == AggregateKind.Array ? new ArrayData(__bo, __inst, attr) : new ListData(__bo, __inst, attr);

            Object inverseAggr = ai.newInst.Invoke(impl);
            ((object[])__inst.__getData())[attr] = inverseAggr;
            return inverseAggr;
        }

        /// <summary>
        /// Removes __instWithAttr from the inverse aggregates that point back through slot attr,
        /// for every inverse built on that attribute, looking inside the old value
        /// __instOrAggrWithInv.
        /// </summary>
        private static void DelInverse(NoEDMObject __instWithAttr, int attr, object newAttrVal, Object __instOrAggrWithInv)
        {
            TypeInfo ti = getTypeInfo(__instWithAttr);
            // for each attributes declared using the inverse
            if (ti.allImplAttrsMostParent[attr - 1].usedInInverseAttrs != null)
            {
                foreach (AttrInfo attrRef in ti.allImplAttrsMostParent[attr - 1].usedInInverseAttrs)
                {
                    _DelInverse(attrRef, __instWithAttr, attr, newAttrVal, __instOrAggrWithInv);
                }
            }

        }

        /// <summary>
        /// Recurses through aggregates in the old value; at each entity of the inverse's declaring
        /// type it removes __instWithAttr from that entity's inverse aggregate. ArrayList.Remove
        /// drops only the first occurrence, so one call undoes one append by AddInverse. A null
        /// inverse slot, as under LazyInverses, is skipped.
        /// </summary>
        private static void _DelInverse(AttrInfo attrRef, NoEDMObject __instWithAttr, int attr, object newAttrVal, Object __instOrAggrWithInv)
        {

            if (null == __instOrAggrWithInv)
                return;

            if (__instOrAggrWithInv is Aggregate || __instOrAggrWithInv is DefinedTypeAggregate)
            {
                if (__instOrAggrWithInv is DefinedTypeAggregate)
                    __instOrAggrWithInv = (NoEDMObject)(((DefinedTypeAggregate)__instOrAggrWithInv).ValueAsObject);

                foreach (Object o in (Aggregate)__instOrAggrWithInv)
                {
                    if (o is NoEDMObject || o is DefinedTypeAggregate)
                    {
                        _DelInverse(attrRef, __instWithAttr, attr, newAttrVal, o);
                    }
                }
            }
            else if ((__instOrAggrWithInv is EntityType)
                    && attrRef.parent.facade.IsInstanceOfType(__instOrAggrWithInv))
            {
                TypeInfo si = getTypeInfo((NoEDMObject)__instOrAggrWithInv);
                // Unlike AddInverse, this resolves the slot on the entity's own runtime TypeInfo.
                int invAttrIdx = si.GetAttrImplIndexByName(attrRef.edmName);
                object[] val = (object[])((NoEDMObject)__instOrAggrWithInv).__getData();
                Aggregate aggr = (Aggregate)val[invAttrIdx];

                if (aggr != null)
                {
                    ListData ld = (ListData)((NoEDMObject)aggr).__getData();
                    ld.Remove(__instWithAttr);
                }
            }
        }

        /// <summary>
        /// Sets slot attr of an entity and keeps inverses, and with hashed the matching unique
        /// index, in step. A value from another model is deep-copied first; when the copier has
        /// stored the copy itself (RefStored), the slot write and inverse updates here are skipped.
        /// Returns the value actually stored, which may be the copy.
        /// </summary>
        public static object setAttrValue(Type schemaType, NoEDMObject __inst, int attr, object val, Type ptype, bool hashed = false)
        {

            SchemaInfo si = schemasByFacade.getSchemaType(schemaType);

            Object orig = ((object[])__inst.__getData())[attr];
            bool RefStored = false;
            if (null != val)
            {
                val = checkOrCloneObject(out RefStored, si, val, ptype, __inst,
                        ((TypeInfo)si.typesByFacade[(((EntityType)__inst).getFacadeType())]).allImplAttrsMostChild[attr - 1].pi);
            }
            // The old value's inverses are removed before the slot is overwritten, and AddInverse
            // then runs only when the new value is a single entity.
            if (!RefStored)
            {
                if (null != orig)
                    DelInverse(__inst, attr, null, orig);
                ((object[])__inst.__getData())[attr] = val;
                if ((null != val) && val is NoEDMObject && val is EntityType)
                    AddInverse(__inst, attr, (NoEDMObject)val);
            }

            // Updates the first index whose facade covers the entity's type and whose slot number
            // equals attr: the old key is removed and the new value maps to this entity. With
            // indexes off, the list is null and nothing happens.
            if (hashed)
            {
                NoEDMObject __model = (NoEDMObject)((object[])__inst.__getData())[0];
                ModelData modelData = ((ModelData)(__model.__getData()));

                UniqueIndex uniqueIndex = null;
                if (modelData.indexes != null)
                {

                    Type type = ((EntityType)__inst).getFacadeType();

                    int j, l;
                    for (j = 0, l = modelData.indexes.Count; j < l; j++)
                    {
                        ModelFactoryImpl.UniqueIndex x = modelData.indexes[j];
                        if (x.__uniqueFacade.IsAssignableFrom(type))
                        {
                            if (attr == x.__uniqueAttr)
                            {
                                uniqueIndex = x;
                                break;
                            }
                        }
                    }

                    if (uniqueIndex != null)
                    {
                        if (orig != null)
                            uniqueIndex.__uniqueIndex.Remove(orig);

                        if (val != null)
                            uniqueIndex.__uniqueIndex[val] = __inst;
                    }

                }
            }
            return val;
        }

        /// <summary>
        /// Adapter matching Copying.isDifferentModelsDelegate, which passes the model as object.
        /// </summary>
        private static bool isDifferentModelsObj(object val, object currModel)
        {
            return isDifferentModels(val, (ModelType)currModel);
        }

        /// <summary>
        /// For model objects, compares the model in data slot 0 by reference with currModel.
        /// </summary>
        private static bool isDifferentModels(object val, ModelType currModel)
        {
            if (!(val is NoEDMObject))
            {
                // defined types are created always as needed
                // or they are immutable like in case of STRING
                return true;
            }

            ModelType model = (ModelType)((object[])((NoEDMObject)val).__getData())[0];

            return !(model == currModel);
        }

        /// <summary>
        /// Decides whether val must be deep-copied before it is stored under parentEntityOrAggr.
        /// Typed aggregates and defined-type aggregates always go through Copying.copyDeep, with
        /// sameModel telling it whether the aggregate is a DefaultObject or already belongs to the
        /// target model. Entities are copied only when their model differs. Anything else is
        /// returned unchanged with RefStored false.
        /// </summary>
        private static object checkOrCloneObject(out bool RefStored, SchemaInfo si, object val, Type ptype, NoEDMObject parentEntityOrAggr, object indexOrProperty)
        {
            ModelType pModel = null;
            bool differentModel = false, sameModel = false, isDefault = false;

            if (((val is Aggregate) && !typeof(Aggregate).Equals(ptype))
                    || (val is DefinedTypeAggregate))
            {
                // The target model is slot 0 of a parent entity, or the owner's model for a parent
                // aggregate.
                pModel = (ModelType)(((parentEntityOrAggr is EntityType)) ? ((object[])parentEntityOrAggr.__getData())[0]
                        : ((ListData)((NoEDMObject)parentEntityOrAggr).__getData()).__model);
                differentModel = true;

                Aggregate aggr = (Aggregate)(val is Aggregate ? val : ((DefinedTypeAggregate)val).ValueAsObject);
                isDefault = (aggr != null) && (aggr is DefaultObject);
                sameModel = isDefault
                        || ((aggr != null) && (!isDifferentModels(aggr, pModel)));

            }
            else if ((val is EntityType) && !typeof(EntityType).Equals(ptype))
            {
                pModel = (ModelType)(((parentEntityOrAggr is EntityType)) ? ((object[])parentEntityOrAggr.__getData())[0]
                       : ((ListData)((NoEDMObject)parentEntityOrAggr).__getData()).__model);
                differentModel = isDifferentModels(val, pModel);
            }

            if (differentModel)
            {
                IDictionary<Object, Object> created = null;
                // clone only if different model
                val = Copying.copyDeep(out RefStored, si, pModel, val, ref created, true,
                          parentEntityOrAggr, indexOrProperty,
                          _create,
                          sameModel,
                          isDefault ? isDifferentModelsObjDelegate : null,
                          isDefault ? pModel : null // avoid setting default value and return immediately
                          );
                return val;
            }

            RefStored = false;
            return val;
        }

        /// <summary>
        /// Replaces slot attr with a new empty aggregate and returns it. If ptype, or a differing
        /// facadeInstanceType, is a registered defined type, the aggregate is built for its value
        /// type and bounds and then wrapped by it; otherwise bounds come from the attribute.
        /// Inverses of the old value are removed, and nothing is added, since the aggregate starts
        /// empty or, for an array, full of nulls.
        /// </summary>
        public static object createAttrAggr(Type schemaType, NoEDMObject __inst, int attr, Type ptype, Type facadeInstanceType = null)
        {
            SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
            TypeInfo newti = si.typesByFacade.ContainsKey(ptype) ? (TypeInfo)si.typesByFacade[ptype] : null;

            if (facadeInstanceType != null && facadeInstanceType != ptype)
                newti = (TypeInfo)si.typesByFacade[facadeInstanceType];

            NoEDMObject __model = (NoEDMObject)((object[])__inst.__getData())[0];

            AggrInfo ai = si.aggrsByFacade[newti == null ? ptype : newti.defTypeValueType];
            Bounds __bo = null;
            if (null != newti)
                __bo = newti.boundsList;
            else
                __bo = ((TypeInfo)si.typesByFacade[(((EntityType)__inst).getFacadeType())]).allImplAttrsMostChild[attr - 1].boundsList;

            ListData impl = (ai.kind == AggregateKind.Array ) ? new ArrayData(__bo, __inst, attr) : new ListData(__bo, __inst, attr);

            Object inverseAggr = ai.newInst.Invoke(impl);
            Object aggr = newti == null ? inverseAggr : newti.newInst.Invoke(inverseAggr);

            Object orig = ((object[])__inst.__getData())[attr];
            if (null != orig)
                DelInverse(__inst, attr, null, orig);

            ((object[])__inst.__getData())[attr] = aggr;

            return aggr;
        }

        /// <summary>
        /// Creates an empty aggregate as an element of another aggregate, appended for index -1 or
        /// replacing position index. The nested data keeps the parent's owning entity and slot, so
        /// inverse updates for its contents go to the same top-level attribute. Without a defined
        /// type, its bounds are the parent's nested bounds. Appending to an array throws.
        /// </summary>
        public static Object createNestedAggr(Type schemaType, NoEDMObject __aggr, int index, Type eltype, Type facadeInstanceType = null)
        {
            SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
            TypeInfo newti = si.typesByFacade.ContainsKey(eltype) ? (TypeInfo)si.typesByFacade[eltype] : null;

            if (facadeInstanceType != null && facadeInstanceType != eltype)
                newti = (TypeInfo)si.typesByFacade[facadeInstanceType];

            ListData ld = (ListData)__aggr.__getData();
            NoEDMObject __model = ld.__model;
            AggrInfo ai = si.aggrsByFacade[newti == null ? eltype : newti.defTypeValueType];
            Bounds __bo = newti == null ? ld.__bounds.nested : newti.boundsList;

            ListData impl = (ai.kind == AggregateKind.Array) ? new ArrayData(__bo, ld.__inst, ld.__attr) : new ListData(__bo, ld.__inst, ld.__attr);

            Object inverseAggr = ai.newInst.Invoke(impl);
            Object aggr = newti == null ? inverseAggr : newti.newInst.Invoke(inverseAggr);

            bool isArray = ((Aggregate)(object)__aggr).getAggregateKind().Equals(AggregateKind.Array);
            if (index == -1)
            {
                if (isArray)
                    throw new Exception("Can't add to Array");
                else
                    ld.Add(aggr);
            }
            else
            {
                Object orig = ld[index];

                // The replaced element's inverses are removed after the new aggregate is in place,
                // with the entity's current top-level value passed as the new attribute value.
                ld[index] = aggr;
                if (null != orig)
                    DelInverse(ld.__inst, ld.__attr,
                            ((object[])ld.__inst.__getData())[ld.__attr],
                            orig);
            }

            return aggr;

        }

        /// <summary>
        /// Number of stored positions; for an array built by ArrayData this starts at high - low +
        /// 1, nulls included.
        /// </summary>
        public static long getAggrSize(NoEDMObject __aggr)
        {
            ListData ld = (ListData)__aggr.__getData();
            return ld.Count;
        }

        /// <summary>
        /// Lower bound of an array; the cast throws InvalidCastException for a list aggregate.
        /// </summary>
        public static int getArrayBaseIndex(NoEDMObject __aggr)
        {
            ArrayData ld = (ArrayData)__aggr.__getData();
            return ld.__bounds.low;
        }

        /// <summary>
        /// index is a 0-based position in the underlying ArrayList, whatever the declared lower
        /// bound.
        /// </summary>
        public static object getAggrValue(Type schemaType, NoEDMObject __aggr,
            int index, Type eltype)
        {
            ListData ld = (ListData)__aggr.__getData();

            Object val = ld[index];
            return val;
        }

        /// <summary>
        /// Writes, appends or removes one aggregate element and keeps inverses in step, using
        /// ListData's owning entity and slot. A null value clears an array slot but removes a list
        /// element, shifting later ones: list [a, b, c] with null at 1 becomes [a, c]. A non-null
        /// value is copied when needed, then appended for index -1 on a list, or written over the
        /// slot after the old element's inverses are removed.
        /// </summary>
        public static Object setAggrValue(Type schemaType, NoEDMObject __aggr,
                int index, Object val, Type eltype)
        {
            bool isArray = ((Aggregate)(object)__aggr).getAggregateKind().Equals(AggregateKind.Array);
            SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
            Object orig = null;
            ListData ld = (ListData)__aggr.__getData();

            if (null == val)
            {
                orig = ld[index];
                if (isArray)
                    ld[index] = null;
                else
                {
                    if (index == -1)
                        throw new Exception("Null can be set only into Array");
                    else
                        ld.RemoveAt(index);
                }
                if (null != orig)
                    DelInverse(ld.__inst, ld.__attr,
                            ((object[])ld.__inst.__getData())[ld.__attr],
                            orig);

            }
            else
            {

                // if cloned don't continue...
                bool RefStored = false;
                val = checkOrCloneObject(out RefStored, si, val, eltype, __aggr,
                        index);

                // When the copier has already placed the copy in the aggregate, it is returned
                // without the write or the AddInverse below.
                if (RefStored)
                    return val;

                if (index == -1)
                {
                    if (isArray)
                        throw new Exception("Can't add to Array");
                    else
                        ld.Add(val);
                }
                else
                {
                    orig = ld[index];
                    if (null != orig)
                    {
                        ld[index] = null;
                        DelInverse(ld.__inst, ld.__attr,
                                ((object[])ld.__inst.__getData())[ld.__attr],
                                orig);
                    }
                    ld[index] = val;
                }

            }
            // Only entity values register an inverse, against the aggregate's owning entity and
            // its top-level slot.
            if ((null != val) && val is NoEDMObject && val is EntityType)
                AddInverse(ld.__inst, ld.__attr, (NoEDMObject)val);

            return val;
        }

        /// <summary>
        /// Creates a fresh element of concrete type TT inside an aggregate. Nested aggregates go
        /// through createNestedAggr, entities are created in the model of the aggregate's owner,
        /// and defined types are default-constructed; the result is stored by setAggrValue. For any
        /// other TT the value stays null, so setAggrValue clears an array slot or removes a list
        /// element.
        /// </summary>
        public static Object createAggrElement(Type schemaType, NoEDMObject __aggr, int index, Type eltype, Type TT)
        {
            schemasByFacade.getSchemaType(schemaType);

            object o = null;

            if (typeof(Aggregate).IsAssignableFrom(TT) || typeof(DefinedTypeAggregate).IsAssignableFrom(TT))
            {
                return createNestedAggr(schemaType, __aggr, index, eltype, TT);
            }
            else if (typeof(EntityType).IsAssignableFrom(TT))
                o = create(schemaType, null, __aggr, TT, null);

            else if (typeof(DefinedType).IsAssignableFrom(TT))
                o = createDefinedType(TT);

            return setAggrValue(schemaType, __aggr, index, o, eltype);
        }

        /// <summary>
        /// Attribute counterpart of createAggrElement: a new aggregate replaces the slot through
        /// createAttrAggr, while an entity or defined type is created and stored through
        /// setAttrValue; any other TT stores null.
        /// </summary>
        public static Object createAttrElement(Type schemaType, NoEDMObject __inst, int attr, Type ptype, Type TT)
        {

            schemasByFacade.getSchemaType(schemaType);

            object o = null;

            if (typeof(Aggregate).IsAssignableFrom(TT) || typeof(DefinedTypeAggregate).IsAssignableFrom(TT))
            {
                return createAttrAggr(schemaType, __inst, attr, ptype, TT);
            }
            else if (typeof(EntityType).IsAssignableFrom(TT))
                o = create(schemaType, null, __inst, TT, null);

            else if (typeof(DefinedType).IsAssignableFrom(TT))
                o = createDefinedType(TT);

            return setAttrValue(schemaType, __inst, attr, o, ptype);
        }

        /// <summary>
        /// For every element equal to elVal anywhere in the aggregate tree, appends to found the
        /// pair of its immediate aggregate and the element, in that order; null elements are
        /// skipped.
        /// </summary>
        private static void findRecursive(Object aggr, Object elVal, IList<Object> found)
        {
            aggr = aggr is DefinedTypeAggregate ? ((DefinedTypeAggregate)aggr).ValueAsObject : aggr;

            foreach (object o in (Aggregate)aggr)
            {
                if (o != null)
                {
                    if (o is Aggregate || o is DefinedTypeAggregate)
                    {
                        findRecursive(o, elVal, found);
                    }
                    else
                    {
                        if (elVal.Equals(o))
                        {
                            found.Add(aggr);
                            found.Add(o);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new entity of TT in the inverse aggregate's model and adds it through
        /// setInverseAggrValue, which writes the new entity's forward attribute.
        /// </summary>
        public static Object createInverseAggrValue(Type schemaType, NoEDMObject __aggr, int index, Type eltype, Type TT)
        {
            Object o = create(schemaType, null, __aggr, TT, null);

            return setInverseAggrValue(schemaType, __aggr, index, o, eltype);
        }

        /// <summary>
        /// Changes an inverse aggregate by editing the forward attributes it mirrors. If an element
        /// already sits at index, its forward reference to the aggregate's owner is dropped: the
        /// first match inside an aggregate-valued attribute is set to null, or an entity-valued
        /// attribute is set to null. A new val then gets the owner in its forward attribute. The
        /// inverse aggregate itself is not written here.
        /// </summary>
        public static Object setInverseAggrValue(Type schemaType, NoEDMObject __aggr, int index, Object val, Type eltype)
        {
            SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
            ListData ld = (ListData)__aggr.__getData();

            Object orig = index == -1 ? null : ld[index];

            if ((null == val) || (null != orig))
            {
                // For index -1 orig is null, so this branch is reached there only with a null val.
                if (index == -1)
                    throw new Exception("Null can be set only into Array");

                if (null != orig)
                {
                    TypeInfo origTI = (TypeInfo)si.typesByFacade[((EntityType)orig).getFacadeType()];
                    TypeInfo tiau = (TypeInfo)si.typesByFacade[((EntityType)ld.__inst).getFacadeType()];
                    AttrInfo aiau = tiau.allImplAttrsMostChild[ld.__attr - 1];
                    AttrInfo aiat = aiau.isInverseFor;
                    Object value = aiat.getValue(orig);
                    if (value != null && (value is Aggregate || value is DefinedTypeAggregate))
                    {
                        IList<Object> found = new List<Object>();
                        findRecursive(value, ld.__inst, found);
                        // found holds aggregate and element pairs; only the first pair is used,
                        // and only the first matching position in that aggregate is nulled.
                        if (found.Count >= 2)
                        {
                            // Find and remove
                            Aggregate aggr = (Aggregate)found[0];
                            Object aggelem = found[1];
                            for (int j = 0, l = aggr.Length; j < l; j++)
                            {
                                if (aggelem.Equals(aggr.getByIndex(j)))
                                {
                                    aggr.setByIndex(j, null);
                                    break;
                                }
                            }
                        }
                    }
                    else
                        aiat.setValue(orig, null);
                }
            }
            if ((null != val))
            {
                bool RefStored = false;
                val = checkOrCloneObject(out RefStored, si, val, eltype, __aggr, null);

                TypeInfo tiat = (TypeInfo)si.typesByFacade[((EntityType)val).getFacadeType()];
                TypeInfo tiau = (TypeInfo)si.typesByFacade[((EntityType)ld.__inst).getFacadeType()];
                AttrInfo aiau = tiau.allImplAttrsMostChild[ld.__attr - 1];
                AttrInfo aiat = aiau.isInverseFor;
                if (aiat.isBasedOnSelectRecursive(si))
                    throw new Exception("Adding to inverse for SELECT attributes not supported: " + aiau.parent.facade.Name +
                            "." + aiau.pi.Name);

                int aiatIdx = tiat.GetAttrImplIndexByName(aiat.edmName);
                Object value = aiat.getValue(val);

                if (typeof(Aggregate).IsAssignableFrom(aiat.pi.PropertyType) || typeof(DefinedTypeAggregate).IsAssignableFrom(aiat.pi.PropertyType))
                {
                    if (null == value)
                        value = createAttrAggr(si.facade, (NoEDMObject)val, aiatIdx, aiat.pi.PropertyType);
                    if (value is DefinedTypeAggregate)
                        value = ((DefinedTypeAggregate)value).ValueAsObject;
                    // Descends through nested aggregates by their first element, creating a nested
                    // aggregate when one is empty, until the element type is no longer an
                    // aggregate; the owner is then appended with setByIndex(-1). Example: for an
                    // empty list of lists, one inner list is created and the owner goes into it.
                    while (typeof(Aggregate).IsAssignableFrom(((Aggregate)value).ElementType))
                    {
                        Object o = ((Aggregate)value).Length == 0 ? null : ((Aggregate)value).getByIndex(0);
                        if (o == null)
                            o = createNestedAggr(si.facade, (NoEDMObject)value, -1, ((Aggregate)value).ElementType);
                        value = o;
                    }

                    ((Aggregate)value).setByIndex(-1, (Object)ld.__inst);
                }
                else if (typeof(EntityType).IsAssignableFrom(aiat.pi.PropertyType))
                {
                    aiat.setValue(val, ld.__inst);
                }

            }
            return val;
        }

        /// <summary>
        /// Entry point bound to the _create delegate passed to Copying. For an entity, the property
        /// is mapped to its 1-based slot through the TypeInfo of its declaring type; for an
        /// aggregate, indexOrProperty is the element index.
        /// </summary>
        public static Object createElement(Type schemaType, Object instOrAggr, object indexOrProperty, Type ptype, Type TT)
        {
            if (instOrAggr is EntityType)
            {
                SchemaInfo si = schemasByFacade.getSchemaType(schemaType);
                int attr = ((TypeInfo)si.typesByFacade[((PropertyInfo)indexOrProperty).DeclaringType]).GetAttrImplIndexByPI((PropertyInfo)indexOrProperty);
                return createAttrElement(schemaType, (NoEDMObject)instOrAggr, attr, ptype, TT);
            }
            else
                return createAggrElement(schemaType, (NoEDMObject)instOrAggr, (int)indexOrProperty, ptype, TT);
        }

        /// <summary>
        /// Adds the slot layout of implementation objects to the shared TypeInfo.
        /// allImplAttrsMostChild[i] describes data slot i + 1, resolved to the most-derived
        /// declaration; allImplAttrsMostParent holds the same names resolved to the most-parent
        /// declaration. externalRefs lists the attributes that can refer to this entity type.
        /// </summary>
        public class TypeInfo : Melvedex.Express.runtime.impl.TypeInfo
        {
            public AttrInfo[] allImplAttrsMostChild;
            public AttrInfo[] allImplAttrsMostParent;
            public List<AttrInfo> externalRefs;

            /// <summary>
            /// Case-insensitive lookup by schema name, returning the 1-based slot number or -1; for
            /// names [Name, Owner], "owner" gives 2.
            /// </summary>
            public int GetAttrImplIndexByName(String attributeName)
            {
                for (int i = 0; i < allImplAttrsMostChild.Length; i++)
                {
                    if (allImplAttrsMostChild[i].edmName.Equals(attributeName, StringComparison.InvariantCultureIgnoreCase))
                        return i + 1;
                }

                return -1;
            }

            /// <summary>
            /// The same lookup by CLR property name, compared case-sensitively.
            /// </summary>
            public int GetAttrImplIndexByPI(PropertyInfo pi)
            {
                for (int i = 0; i < allImplAttrsMostChild.Length; i++)
                {
                    if (allImplAttrsMostChild[i].pi.Name.Equals(pi.Name))
                        return i + 1;
                }

                return -1;
            }
        }

        /// <summary>
        /// Schema metadata for this store: its factory method makes every TypeInfo the extended one
        /// above, and its constructor fills in slot layouts and external references after the base
        /// constructor has filled typesByFacade.
        /// </summary>
        public class SchemaInfo : Melvedex.Express.runtime.impl.SchemaInfo
        {

            protected override Melvedex.Express.runtime.impl.TypeInfo createTypeInfo()
            {
                return new TypeInfo();
            }

            public SchemaInfo(Type t, String _implStr)
                : base(t, _implStr)
            {
                foreach (TypeInfo ti in typesByFacade.Values)
                {
                    // Defined types have no attribute slots and are skipped.
                    if (!ti.defType.HasValue)
                    {
                        // The static __getAttributeNames of the implementation type defines the
                        // slot order, and each name is then resolved twice, most-child and
                        // most-parent.
                        String[] attrNames = (String[])ti.impl.GetMethod("__getAttributeNames").Invoke(null,null);

                        ti.allImplAttrsMostChild = new AttrInfo[attrNames.Length];
                        for (int i = 0; i < attrNames.Length; i++)
                        {
                            ti.allImplAttrsMostChild[i] = ti.getAttrByNameDeepMostChild(attrNames[i]);
                        }

                        ti.allImplAttrsMostParent = new AttrInfo[attrNames.Length];
                        for (int i = 0; i < attrNames.Length; i++)
                        {
                            ti.allImplAttrsMostParent[i] = ti.getAttrByNameDeepMostParent(attrNames[i]);
                        }

                        // External references
                        foreach (AttrInfo ai in ti.attrs)
                        {
                            // Only explicit attributes count as external references; inverse,
                            // derived and redeclaring attributes are not recorded.
                            if (null == ai.isInverseFor && null == ai.isDerivedBy 
                                && null == ai.isRedeclarationOf)
                            {
                                Type t2 = ai.pi.PropertyType;
                                // Unwraps the attribute type down to its core entity type: a
                                // generic aggregate yields its first type argument, a defined-type
                                // aggregate its value type, and any other non-entity type ends
                                // with null. Example: a list of lists of entity type P ends at P.
                                while (t2 != null)
                                {
                                    if (typeof(Aggregate).IsAssignableFrom(t2) && !typeof(Aggregate).Equals(t2))
                                    {
                                        t2 = t2.GetGenericArguments()[0];
                                    }
                                    else if (typeof(DefinedTypeAggregate).IsAssignableFrom(t2))
                                    {
                                        t2 = DefinedType.GetValueType(t2);
                                    }
                                    else if (typeof(EntityType).IsAssignableFrom(t2))
                                    {
                                        break;
                                    }
                                    else
                                        t2 = null;
                                }
                                // Plain EntityType is excluded, so only references to a specific
                                // entity type are recorded, once per attribute.
                                if (null != t2 && !(typeof(EntityType).Equals(t2)))
                                {
                                    TypeInfo ti2 = (TypeInfo)typesByFacade[t2];
                                    if (ti2.externalRefs == null)
                                    {
                                        ti2.externalRefs = new List<AttrInfo>();
                                    }
                                    if (!ti2.externalRefs.Contains(ai))
                                    {
                                        ti2.externalRefs.Add(ai);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // -----------

        internal class ListData : System.Collections.ArrayList
        {
            /// <summary>
            /// Bounds of this aggregate plus the owning entity and its slot; nested aggregates take
            /// the owner and slot of their parent.
            /// </summary>
            internal Bounds __bounds;
            internal NoEDMObject __inst;
            internal int __attr;

            internal ListData(Bounds __bounds, NoEDMObject __inst, int __attr)
            {
                this.__bounds = __bounds;
                this.__inst = __inst;
                this.__attr = __attr;
            }

            /// <summary>
            /// Model of the owning entity, read from its slot 0; it needs __inst, which
            /// RemoveAllInverses clears.
            /// </summary>
            internal NoEDMObject __model
            {
                get
                {
                    return (NoEDMObject)((object[])__inst.__getData())[0];
                }
            }
        }

        internal class ArrayData : ListData
        {
            internal ArrayData(Bounds __bounds, NoEDMObject __inst, int __attr) :
                    base(__bounds, __inst, __attr)
            {
                // Fills in high - low + 1 nulls so every position exists before any write; bounds
                // 1 to 3 give three null slots.
                int len = __bounds.high - __bounds.low + 1;
                this.Capacity = len;
                for (int i = 0; i < len; i++)
                    Add(null);
            }
        }

        /// <summary>
        /// One lookup table per indexed facade type and attribute, holding the attribute's slot
        /// number and name and a map from attribute value to instance.
        /// </summary>
        internal class UniqueIndex
        {
            internal Type __uniqueFacade;
            internal TypeInfo __uniqueType;
            internal int __uniqueAttr;
            internal String __uniqueAttrName;
            internal IDictionary<Object, NoEDMObject> __uniqueIndex;
        }


        /// <summary>
        /// Per-model state, reached through the model object's __getData.
        /// </summary>
        internal class ModelData
        {
            internal HashSet<NoEDMObject> __instances = new HashSet<NoEDMObject>();
            internal IDictionary<TypeInfo, HashSet<NoEDMObject>> __instancesByType = new Dictionary<TypeInfo, HashSet<NoEDMObject>>();
            /// <summary>
            /// Defaults are eager inverses, no listeners, and indexes allowed with an empty list.
            /// </summary>
            internal bool __lazyInverses = false;
            internal IList<ModelType.OnEntityCreate> __onEntityCreate = null;
            internal bool __allowIndexes = true;
            internal IList<UniqueIndex> indexes = new List<UniqueIndex>();
        }

        /// <summary>
        /// Shared empty set returned for types without instances; callers receive it directly, so
        /// nothing may add to it.
        /// </summary>
        private static HashSet<NoEDMObject> noObjs = new HashSet<NoEDMObject>();
        /// <summary>
        /// Cached delegate passed to copyDeep when a DefaultObject aggregate is copied.
        /// </summary>
        private static Copying.isDifferentModelsDelegate isDifferentModelsObjDelegate = 
            new Copying.isDifferentModelsDelegate(isDifferentModelsObj);

        /// <summary>
        /// Delegate to the public static createElement, bound by reflection when the class is
        /// initialized; its signature must match CreateElementDelegate or the binding throws.
        /// </summary>
        public readonly static CommonImportExport.CreateElementDelegate _create = (CommonImportExport.CreateElementDelegate)
            Delegate.CreateDelegate(typeof(CommonImportExport.CreateElementDelegate),typeof(ModelFactoryImpl).GetMethod("createElement"));
        public readonly static ModelType.ITransaction _ITransactionImpl = new ITransactionImpl();    }

}
