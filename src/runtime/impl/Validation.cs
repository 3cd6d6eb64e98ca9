/*
 * Validates and copies entity models by reflecting over schema metadata. CommonImportExport finds
 * the SchemaInfo for the model's facade type and offers helpers that name aggregate kinds, create
 * nested values through a parent entity or aggregate, and convert primitives into defined types.
 * Validation walks each entity's type chain, collects required attributes that are null, and can
 * record them as error entities in a separate result model. Copying deep-copies an entity graph
 * through a map from source to target objects. It also copies a whole model in passes: first it
 * creates every target, then fills attributes, on up to four thread-pool workers that share one
 * enumerator under a lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.runtime.attributes;

namespace Melvedex.Express.runtime.impl
{
    /// <summary>
    /// Starts as successful; validate sets _success to false on the first entity with a missing
    /// attribute. The error instance is created only in detailed mode, so otherwise it stays null.
    /// </summary>
    public class ValidationResultImpl : ValidationResult
    {
        public bool success() { return _success; }
        public EntityType validation_error_instance() { return _validation_error_instance; }
        
        internal EntityType _validation_error_instance;
        internal bool _success = true;
        public ValidationResultImpl(){}
    }

    public class CommonImportExport
    {
        /// <summary>
        /// When given, hlp_CreateViaParent leaves nested element creation to it, passing the schema
        /// facade type, the parent, the index or property, the slot's declared type (ptype) and the
        /// requested type (TT).
        /// </summary>
        public delegate object CreateElementDelegate(Type schemaType, object instOrAggr, object indexOrProperty, Type ptype, Type TT);


        /// <summary>
        /// Static, so every importer, validator and copier in the process shares it.
        /// </summary>
        protected static readonly SchemaInfoHolder<SchemaInfo> schemasByFacade = new SchemaInfoHolder<SchemaInfo>();

        protected readonly Type genericAggrType;
        protected readonly TypeInfo udeTypeInfo;
        protected readonly ModelType model;
        protected readonly SchemaInfo si;
        protected readonly bool allowsConcurrency;

        //constructor
        internal CommonImportExport(ModelType model, bool allowsConcurrency) 
        {

            this.allowsConcurrency = allowsConcurrency;
            this.model = model;
            this.si = schemasByFacade.initOrGetSchemaType(model.getFacadeType(), null);
            this.udeTypeInfo = si.typesByEdmName["user_defined_entity"];
            // The aggregate property type of the deepest "Attributes" attribute of
            // user_defined_entity.
            this.genericAggrType = udeTypeInfo.getAttrByNameDeepMostChild("Attributes").pi.PropertyType;
        }

        /// <summary>
        /// Keeps a given cType; only when it is null does it give "list" for aggregate or
        /// defined-type-aggregate property types, else null.
        /// </summary>
        protected static string fix_CType(String cType, Type propType)
        {
			if (cType!=null) return cType;
			return typeof(Aggregate).IsAssignableFrom(propType) || typeof(DefinedTypeAggregate).IsAssignableFrom(propType) ? "list" : null;
        }

        /// <summary>
        /// Names the kind from the generic type definition of the aggregate's facade type; any kind
        /// other than array, list or bag is reported as "set", and non-aggregates give null.
        /// </summary>
        protected static string fix_CTypeFull(object val)
        {
			if (!(val is Aggregate) && !(val is DefinedTypeAggregate)) return null;
			Type genericType = (val is Aggregate ? ((Aggregate)val).getFacadeType() : ((DefinedTypeAggregate)val).ValueType).GetGenericTypeDefinition();
			if (typeof(ArrayType<>).Equals(genericType)) return "array";
			if (typeof(ListType<>).Equals(genericType)) return "list";
			if (typeof(BagType<>).Equals(genericType)) return "bag";
			return "set";
        }

        /// <summary>
        /// Unwraps a defined-type aggregate to its inner Aggregate; any other type fails the cast.
        /// </summary>
        protected static Aggregate DTAggr2Aggr(object col) { return (Aggregate)(col is Aggregate ? col : ((DefinedTypeAggregate)col).ValueAsObject); }

        /// <summary>
        /// Creates a new value in a slot of a parent and returns it. The delegate wins if given.
        /// For an entity parent it tries a parameterless "&lt;Property&gt;_new" method, then one
        /// taking a Type, and otherwise creates via the model and sets the property. For an
        /// aggregate parent it calls setByIndex_new.
        /// </summary>
        protected static object hlp_CreateViaParent(ModelType model, Type facadeType,  object parentEntityOrAggr, object indexOrProperty, CreateElementDelegate _create = null)
        {
             if (_create != null)
            {
                // The slot type is the property type for an entity parent, or the aggregate's
                // element type (first generic argument of its facade type).
                Type ptype = parentEntityOrAggr is EntityType ? ((PropertyInfo)indexOrProperty).PropertyType : DTAggr2Aggr(parentEntityOrAggr).getFacadeType().GetGenericArguments()[0];
                return _create(model.getFacadeType(), parentEntityOrAggr, indexOrProperty, ptype, facadeType);
            }

            if (parentEntityOrAggr is EntityType)
            {
                var ei = (EntityType)parentEntityOrAggr;
                MethodInfo m;
                PropertyInfo pi;
                m = ei.getFacadeType().GetMethod(((PropertyInfo)indexOrProperty).Name + "_new", new Type[] { });
				if (m==null) m = ei.getFacadeType().GetMethod(((PropertyInfo)indexOrProperty).Name + "_new", new Type[] { typeof(Type) });
                if (m==null)
                {
                   pi=(PropertyInfo)indexOrProperty;
					pi.SetValue(parentEntityOrAggr, model.create(facadeType), null);
					// Returns what the property holds after the set, not the object passed in.
					return pi.GetValue(parentEntityOrAggr, null);
				}
				return m.Invoke(parentEntityOrAggr, m.GetParameters().Length==0?new object[] {}: new object[] {facadeType});
            }

			var ai=(Aggregate)parentEntityOrAggr;
			// Here indexOrProperty must be a boxed int; Copying passes -1 for non-array
			// aggregates.
			return ai.setByIndex_new((int)indexOrProperty, facadeType);
		}

        /// <summary>
        /// Returns the value unchanged when it is null, already fits, or the target is an interface
        /// or null. A DefinedType going to a primitive or string target is unwrapped one level.
        /// Otherwise the target's constructor taking the value's runtime type is called; if none
        /// exists, GetConstructor returns null and Invoke throws. Example: a string with a target
        /// defined type that has a string constructor gives a new wrapper.
        /// </summary>
        protected static object fix_DefTypes(object primitiveObj, Type requestedType)
		{
			if (requestedType==null || primitiveObj==null || requestedType.IsInstanceOfType(primitiveObj) || requestedType.IsInterface) return primitiveObj;

			if ((requestedType.IsPrimitive || typeof(String).IsAssignableFrom(requestedType)) && primitiveObj is DefinedType)    
				return ((DefinedType)primitiveObj).ValueAsObject; //drill down one level
			
			var ctor= requestedType.GetConstructor(new Type[] {primitiveObj.GetType()});
			return ctor.Invoke(new object[] {primitiveObj});
		}
    }

    public class Validation : CommonImportExport
    {
        /// <summary>
        /// These names locate the result schema and its entity types by reflection.
        /// </summary>
        public const string edm_validation_result_schema_DLL = "edm_validation_result_schema.dll";
        public const string edm_validation_result_schema = "Melvedex.Express.schemas.edm_validation_result_schema.edm_validation_result_schema";
        public const string validation_error = "Melvedex.Express.schemas.edm_validation_result_schema.validation_error";
        public const string required_attribute_error = "Melvedex.Express.schemas.edm_validation_result_schema.required_attribute_error";
        public const string attribute = "Melvedex.Express.schemas.edm_validation_result_schema.attribute";

        bool detailedResult;
        /// <summary>
        /// One attribute entity per "EntityName.attr" key, reused across errors, so repeated misses
        /// of the same attribute share one instance.
        /// </summary>
        IDictionary<string, EntityType> cachedAttrs = new Dictionary<string, EntityType>();

        ModelType validationModel = null;
        /// <summary>
        /// The aggregates of the current result's validation_error entity; replaced whenever
        /// create_validation_error builds a new one.
        /// </summary>
        Aggregate validationErrors, validationWarnings;

        //constructor
        public Validation(ModelType model, bool detailedResult, bool allowsConcurrency) :
            base(model, allowsConcurrency)
        {
            this.detailedResult = detailedResult;
            if (detailedResult)
            {
				var fac=ModelType.getModelFactory("noedm");
                // Loaded assemblies are tried first; only if the type is not found is the DLL
                // loaded from file, and GetType then throws if the type is still absent.
                Type edm_validation_result_schemaType = Type.GetType(edm_validation_result_schema, false);
 				if (edm_validation_result_schemaType==null)
                     edm_validation_result_schemaType = System.Reflection.Assembly.LoadFrom(edm_validation_result_schema_DLL).GetType(edm_validation_result_schema, true);

                this.validationModel = fac.getModelInstance(edm_validation_result_schemaType, null);
            }
        }

        public ValidationResult validate(EntityType entity)
        {
            ValidationResultImpl vr = new ValidationResultImpl();
            validate(entity, vr);
            return vr;
        }

        /// <summary>
        /// One result collects every entity, so a single entity with a missing attribute makes the
        /// whole result unsuccessful.
        /// </summary>
        public ValidationResult validate()
        {
            ValidationResultImpl vr = new ValidationResultImpl();
            foreach (EntityType e in model.selectInstances<EntityType>(true))
            {
                validate(e, vr);
            }
            return vr;
        }

        private void create_validation_error(ValidationResultImpl vr)
        {
            // Built at most once per result object.
            if (!detailedResult || vr._validation_error_instance != null) return;
            Type vet = validationModel.GetType().Assembly.GetType(validation_error, true);
            vr._validation_error_instance = (EntityType) validationModel.create(vet);
            validationErrors = (Aggregate)vet.GetMethod("errors_new").Invoke(vr._validation_error_instance, null);
            validationWarnings = (Aggregate)vet.GetMethod("warnings_new").Invoke(vr._validation_error_instance, null);
        }

        /// <summary>
        /// Records one required_attribute_error for the entity, whose attributes aggregate holds
        /// one attribute entity per missing name.
        /// </summary>
        private void create_required_attribute_error(ValidationResultImpl vr, EntityType inst, IList<string> missingAttrs)
        {
            if (!detailedResult) return;

            create_validation_error(vr);

            string entityTypeName = inst.getFacadeType().Name;
            Type errType = validationModel.GetType().Assembly.GetType(required_attribute_error, true);
            EntityType ei = (EntityType)validationModel.create(errType);
            errType.GetProperty("instance").SetValue(ei, inst, null);
            Aggregate ai; ai = (Aggregate)errType.GetMethod("attributes_new").Invoke(ei, null);

            foreach (var s in missingAttrs)
            {
                var attrFq=entityTypeName + "." + s;
                EntityType attrInst=null;
                if (!cachedAttrs.TryGetValue(attrFq, out attrInst))
                {
                    var attrType = errType.Assembly.GetType(attribute, true);
                    attrInst = (EntityType)validationModel.create(attrType);
                    attrType.GetProperty("name").SetValue(attrInst, s, null);
                    cachedAttrs.Add(attrFq, attrInst);
                }
                // -1 is the index Copying uses for non-array aggregates.
                ai.setByIndex(-1, attrInst);
            }
            validationErrors.setByIndex(-1, ei);
        }

        /// <summary>
        /// Walks from the entity's own TypeInfo through its parents, so inherited attributes are
        /// checked too.
        /// </summary>
        protected void validate(EntityType entity, ValidationResultImpl vr)
        {

            //Check for missing attributes
 			List<string> attrsMissing = null;
			var entityFType=entity.getFacadeType();

 			for (TypeInfo ti=si.typesByFacade[entityFType]; ti!=null; ti=ti.parent)
			{
                foreach(AttrInfo ai in ti.attrs)
                {
                    // Derived attributes (also those redeclared as derived for this type),
                    // inverses and redeclarations are never reported.
                    if (ai.isDerivedBy != null || ai.redeclaredAsDerivedIn(entityFType) || ai.isInverseFor != null || ai.isRedeclarationOf != null) continue;
                    var o = ai.pi.GetCustomAttributes(false);
                    // Required means exactly one custom attribute, an EDMAttribute whose
                    // isOptional is not "true" in any letter case; all other attributes are
                    // skipped.
                    if (o == null || o.Length != 1 || !(o[0] is EDMAttribute) || "true".Equals(((EDMAttribute)o[0]).isOptional, StringComparison.OrdinalIgnoreCase)) continue;
                    object val=ai.pi.GetValue(entity, null);
                    if (val==null)
                    {
						if (attrsMissing==null) attrsMissing=new List<string>();
                        attrsMissing.Add(ai.pi.Name);
                    }
                }
            }
            // The list is created only on the first miss, so null means the entity passed.
            if (attrsMissing != null)
            {
                vr._success = false;
				create_required_attribute_error(vr, entity, attrsMissing);
            }
        }
    }

    public class Copying: CommonImportExport
    {
        protected CreateElementDelegate _create;
        /// <summary>
        /// Maps source objects to their copies; shared with the workers of Copy(ModelType).
        /// </summary>
        protected IDictionary<object, object> copyMap;
        /// <summary>
        /// One enumerator shared by all workers, so each entry is handed to just one of them.
        /// </summary>
        protected IEnumerator<KeyValuePair<object, object>> copyMapEnumerator;

        //constructor
        public Copying(ModelType model, bool allowsConcurrency, CreateElementDelegate _create = null) : base(model, allowsConcurrency)
        {
            this._create = _create;
        }

        public EntityType Copy(EntityType sourceInstance)
        {
            object onEntityCreate = model.getOption("OnEntityCreate");
            try
            {
            // A fresh map per call: shared references inside one graph are copied once, but
            // nothing is reused between calls.
            copyMap = null;
            bool RefStore; //Required by deepcopy(), but not used..
            return (EntityType)__copyDeep(out RefStore, si, model, sourceInstance, ref copyMap, true, null, null, this._create, false, null, null);
            }
            finally { model.setOption("OnEntityCreate", onEntityCreate); }
        }

        /// <summary>
        /// Used only with shallowAggr: true means the entity comes from another model and must be
        /// copied instead of referenced.
        /// </summary>
        public delegate bool isDifferentModelsDelegate(object val, object model);

        /// <summary>
        /// Same as __copyDeep, but puts the OnEntityCreate option back even when copying throws.
        /// </summary>
        public static object copyDeep(out bool RefStored, SchemaInfo si, ModelType targetModel, object o, ref IDictionary<object, object> map, bool skipInverse = true, object parentEntityOrAggr = null, object indexOrProperty = null, CreateElementDelegate _create = null, bool shallowAggr = false, Copying.isDifferentModelsDelegate diffModel = null, object model = null)
        {
            object onEntityCreate=targetModel.getOption("OnEntityCreate"); 
            try {
				return __copyDeep(out RefStored, si, targetModel, o, ref map, skipInverse, parentEntityOrAggr, indexOrProperty, _create, shallowAggr, diffModel, model);
			} finally { targetModel.setOption("OnEntityCreate", onEntityCreate);}
		}

		/// <summary>
		/// Returns the copied value. RefStored is true when hlp_CreateViaParent has already stored
		/// the value in its parent slot (aggregates), so the caller must not set it again.
		/// Aggregates, entities and all other values each take their own path.
		/// </summary>
		private static object __copyDeep(out bool RefStored, SchemaInfo si, ModelType targetModel, object o, ref IDictionary<object, object> map, bool skipInverse, object parentEntityOrAggr, object indexOrProperty, CreateElementDelegate _create, bool shallowAggr, Copying.isDifferentModelsDelegate diffModel, object model)
        {
			if (o==null) { RefStored = false; return null; }
            object newInstOrAggr = null;
        
			bool isAggr;
			if ((isAggr = o is Aggregate) || o is DefinedTypeAggregate)
            {
                newInstOrAggr = hlp_CreateViaParent(targetModel, isAggr ? ((Aggregate)o).getFacadeType() : ((DefinedType)o).getFacadeType(), parentEntityOrAggr, indexOrProperty, _create);
                var sourceAggr = (Aggregate)(isAggr ? o : ((DefinedType)o).ValueAsObject);
                // Defined-type aggregates are unwrapped on both sides so elements move between
                // plain aggregates.
                var targetAggr = (Aggregate)(newInstOrAggr is DefinedType ? ((DefinedType)newInstOrAggr).ValueAsObject : newInstOrAggr);
                if (sourceAggr!=null)
                {
                    var isArray = sourceAggr.getAggregateKind() == AggregateKind.Array;
                    for (int x = 0, cnt=sourceAggr.Length; x < cnt; x++)
                    {
                        object element=sourceAggr.getByIndex(x);
                        bool elementRefStored;
                        // Array elements keep their index x; other kinds use -1. Nested aggregates
                        // get targetAggr as parent, so they are created inside it.
                        var newVal = __copyDeep(out elementRefStored, si, targetModel, element, ref map, skipInverse, targetAggr, isArray ? x : -1, _create, shallowAggr, diffModel, model);
 						if (!elementRefStored)
                        {
                         	// Example: a list holding [e1, null] throws here, while an array keeps
                         	// the empty position.
                         	if (!isArray && newVal==null) throw new Exception("Nulls in non-array not allowed");
                            targetAggr.setByIndex(isArray ? x : -1, newVal);
                        }
                    }
                }

                RefStored = true;
                return newInstOrAggr;
            }
            

            if (o is EntityType)
			{
                // With shallowAggr, entities are returned as the same object unless diffModel
                // reports another model; then shallow mode is turned off for that entity's
                // subtree.
                if (shallowAggr)
                {
                    if (diffModel==null) { RefStored = false; return o; }
                    if (!diffModel(o, model)) { RefStored = false; return o; }
                    shallowAggr = false;
                }

                if (map == null)
					map = new Dictionary<Object, Object>();

                object haveSeen;
                // An entity seen before returns its existing copy, keeping shared references
                // shared and ending cycles.
                if (map.TryGetValue(o, out haveSeen))
				{
					RefStored=false;
					return map[o];
				}

			    Type ift = ((EntityType)o).getFacadeType();

                // The copy is mapped before its attributes are walked, so a cycle back to o finds
                // this instance instead of recursing forever.
                map.Add(o, newInstOrAggr = targetModel.create(ift));

				for (TypeInfo ti=si.typesByFacade[ift]; ti!=null; ti=ti.parent)
				{
                    foreach (AttrInfo ai in ti.attrs)
                    {
                        if (ai.isDerivedBy != null || ai.redeclaredAsDerivedIn(ift)) continue;
                        if (skipInverse && ai.isInverseFor != null) continue;
                        if (ai.isRedeclarationOf != null) continue; //do not set redeclared attributes twice.
                        var oldVal = ai.getValue(o);
                        if (oldVal == null) continue;
                        // Inverse attributes, when not skipped, are still walked so the entities
                        // they reach get copied, but the next line never assigns them.
                        var ii = __copyDeep(out RefStored, si, targetModel, oldVal, ref map, skipInverse, newInstOrAggr, ai.pi, _create, shallowAggr, diffModel, model);
                        if (ai.isInverseFor != null) continue;
                        if (!RefStored) ai.setValue(newInstOrAggr, ii);
                    }
				}

                RefStored=false;
                return newInstOrAggr; //Done. We  have handled all attributes of an EntityType
            }

            // We reach here if we have a value type (basic or C#-defined) or an enumeration constant:
            RefStored=false;
            // Non-aggregate defined types, primitives and enumeration values are shared, not
            // duplicated.
            return o; // no need to copy secondary primitive values like a.b.c.string.value, or enumeration constants
        }

        /// <summary>
        /// Copies every entity of sourceModel into this model and returns the source entity count.
        /// The first pass creates an empty target for each source, so the second pass can resolve
        /// any reference through copyMap whatever the order. Changed options are put back in
        /// finally.
        /// </summary>
        public int Copy(ModelType sourceModel)
        {
            object oldLazyInv=model.getOption("LazyInverses");
            object oldEntityCreate = model.getOption("OnEntityCreate"); 
			object oldAllowIndexes=model.getOption("AllowIndexes");

            try 
            {
                model.setOption("AllowIndexes", false); //in case target is B1
			    model.setOption("LazyInverses", true); //perhaps this should not be default, but user might override it back

                model.setOption("OnEntityCreate", null); //Do not invoke OwnerHistory change

	            int count = 0;


				copyMap = new Dictionary<Object, Object>();
					
				Console.WriteLine("First pass  " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);
	
				foreach (EntityType s in sourceModel.selectInstances<EntityType>(true))
				{
					// Add throws if the same source instance comes twice.
					copyMap.Add(s, model.create(s.getFacadeType()));
					count++;
				}
	
				Console.WriteLine("Second pass  " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);
				
                copyMapEnumerator = copyMap.GetEnumerator();

                int maxSize=100000; //divisional amount
                // Example: 499,999 entities run on the calling thread; from 500,000, and only with
                // concurrency allowed, four workers take batches of up to 100,000.
                if (!allowsConcurrency || count<(maxSize*5)) //if only slightly finish off in first thread.
                    new _intCopying(this,-1).process();
                else
                {
                    var events=new ManualResetEvent[4];
                    var exceptions=new Exception[events.Length];
                    // Held while queuing, so no worker can take a batch until all four are queued.
                    lock (copyMap)
                        for (int i=0; i<events.Length; i++)
                        {
                            events[i]=new ManualResetEvent(false);
                            ThreadPool.QueueUserWorkItem(new _intCopying(this, maxSize).process, new object[] { events[i], exceptions, i });
                        }
                    WaitHandle.WaitAll(events);
                    foreach (var e in events) e.Close();
                    // After all workers finish, the first stored exception, by worker index, is
                    // thrown.
                    for (int i=0; i<events.Length; i++) if (exceptions[i]!=null) throw exceptions[i];
                }

                Console.WriteLine("Third pass  " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);

                return count;
            }
            finally 
            { 
                model.setOption("AllowIndexes", oldAllowIndexes);
                // If the old value was true, the current true is left in place, which is the same
                // value.
                if (!((Boolean)true).Equals(oldLazyInv)) // old value was not lazy
                     model.setOption("LazyInverses", oldLazyInv);
                model.setOption("OnEntityCreate", oldEntityCreate);
                Console.WriteLine("End " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now); 
            }
		}

		/// <summary>
		/// Performs the second pass. With maxSz -1 it drains the shared enumerator without locking;
		/// otherwise it runs as a pool worker taking batches.
		/// </summary>
		public class _intCopying
        {
            protected Copying parent;
            private Object[] sources;
            private int maxSz=-1;
            public _intCopying(Copying parent, int maxSz = -1) { this.parent = parent; this.maxSz = maxSz; }

            public void process(Object state = null)
            {
                if (maxSz==-1)
                {
                    while (parent.copyMapEnumerator.MoveNext())
                    {
                        var e=parent.copyMapEnumerator.Current;
                        processEntity((EntityType)e.Key, (EntityType)e.Value);
                    }
                    return;
                }


                // The state is {completion event, shared exception array, this worker's slot} as
                // queued by Copy.
                var ii=(object[])state;
                var ev=(ManualResetEvent)ii[0];
                try
                {
                    sources=new Object[maxSz];
                    while (true)
                    {
                       var j=0;
                       // Keys are taken under the lock but copied outside it, so workers overlap
                       // on the slow attribute work; an empty batch ends the loop.
                       lock (parent.copyMap)
                       {
                        while (parent.copyMapEnumerator.MoveNext())
                        {
                            sources[j++]=parent.copyMapEnumerator.Current.Key;
                            if (j>=maxSz) break;
                        }
                       }
                       if (j==0) break;
                       for (int k = 0; k < j; k++)
                       {
                            Object src=sources[k];
                            processEntity((EntityType)src, (EntityType)parent.copyMap[src]);
                       }
                    }
                 }
                catch (Exception e)
                {
                    ((Exception[])ii[1])[(int)ii[2]]=e;
                }
                finally { ev.Set(); }
            }

            /// <summary>
            /// Fills the pre-created target from the source along the type chain. Entity values map
            /// through copyMap, whose indexer throws for an entity missing from the first pass.
            /// Aggregates are created in the target slot and filled by processAggregate, and other
            /// values are assigned as they are. Inverses are always skipped.
            /// </summary>
            void processEntity(EntityType src, EntityType trg)
            {
                Type ift = src.getFacadeType();
                for (TypeInfo ti=parent.si.typesByFacade[ift]; ti!=null; ti=ti.parent)
                    foreach(var ai in ti.attrs)
                    {
                        if (ai.isDerivedBy != null || ai.isInverseFor != null) continue;
                        if (ai.isRedeclarationOf != null) continue; //do not set redeclared attributes twice.
                        if (ai.redeclaredAsDerivedIn(ift)) continue;

                        var oldVal = ai.getValue(src);
                        if (oldVal == null) continue;

                        if (oldVal is DefinedTypeAggregate)
                        {
                            var deVal = (DefinedTypeAggregate)hlp_CreateViaParent(parent.model, ((DefinedTypeAggregate)oldVal).getFacadeType(), trg, ai.pi, parent._create);
                            processAggregate((Aggregate)((DefinedTypeAggregate)oldVal).ValueAsObject, (Aggregate)deVal.ValueAsObject);
                        }
                        else if (oldVal is Aggregate)
                        {
                            var oldValAggr=(Aggregate)hlp_CreateViaParent(parent.model, ((Aggregate)oldVal).getFacadeType(), trg, ai.pi, parent._create);
                            processAggregate((Aggregate)oldVal, oldValAggr);
                        }
                        else
                            ai.setValue(trg, oldVal is EntityType ? parent.copyMap[oldVal] : oldVal);
                    }            
            }

            /// <summary>
            /// Copies the elements of ai into oldValAggr, the target. A null source does nothing,
            /// and null elements are skipped rather than rejected as in __copyDeep. Arrays keep the
            /// index; other kinds add with -1.
            /// </summary>
            private void processAggregate(Aggregate ai, Aggregate oldValAggr)
            {
                if (ai == null) return;
                var isArray = ai.getAggregateKind() == AggregateKind.Array;
                for (int i = 0, cnt=ai.Length; i < cnt; i++)
			    {
				    var val = ai.getByIndex(i);
					if (val == null) continue;
				    if (val is DefinedTypeAggregate)
				    {
                        var deVal = (DefinedTypeAggregate)hlp_CreateViaParent(parent.model, ((DefinedTypeAggregate)val).getFacadeType(), oldValAggr, isArray ? i : -1, parent._create);
                        processAggregate((Aggregate)((DefinedTypeAggregate)val).ValueAsObject, (Aggregate)deVal.ValueAsObject);
                    }
                    else if (val is Aggregate)
                    {
                        // A nested aggregate is created inside the target first, then filled
                        // recursively.
                        var valAggr=(Aggregate)hlp_CreateViaParent(parent.model, ((Aggregate)val).getFacadeType(), oldValAggr, isArray ? i : -1, parent._create);
                        processAggregate((Aggregate)val, valAggr);
                    }
                    else
                        oldValAggr.setByIndex(isArray ? i : -1, val is EntityType ? parent.copyMap[val] : val);
                }
            }
        }
    }

    public abstract class EntityTypeBase: EntityType
    {
        public abstract Object getEntityKey();
        public abstract Type getFacadeType();
    }

    public class AttrInfo
    {
        public int ord;
        public TypeInfo parent;
        /// <summary>
        /// Non-null when the attribute is derived.
        /// </summary>
        public String isDerivedBy; //stores name if derived not null
        public AttrInfo isInverseFor;
        public AttrInfo isRedeclarationOf;
        public List<TypeInfo> redeclaredAsDerivedInTypes;
        public List<AttrInfo> usedInInverseAttrs;
        public PropertyInfo pi;
        public String edmName;
        public Bounds boundsList;
        
		/// <summary>
		/// True when a type that redeclares this attribute as derived is facadeOrImpl or one of its
		/// supertypes. Example: if it is redeclared derived in B, it gives true for a subtype C of
		/// B and false for B's supertype.
		/// </summary>
		public bool redeclaredAsDerivedIn(Type facadeOrImpl)
		{   
			if (redeclaredAsDerivedInTypes!=null)
			{
				foreach (var p in redeclaredAsDerivedInTypes)
					if (p.facade.IsAssignableFrom(facadeOrImpl)) return true;
			}
			return false;
		}
        /// <summary>
        /// Reads and writes go through the owning TypeInfo by position ord.
        /// </summary>
        public object getValue(object entityInstance) { return parent.getProp(entityInstance, ord); }
        public void setValue(object entityInstance, object val) { parent.setProp(entityInstance, ord, val); }
        /// <summary>
        /// Strips aggregate layers by their first generic argument, so a list of lists of X is
        /// checked as X; a type not in the schema gives false.
        /// </summary>
        public bool isBasedOnSelectRecursive(SchemaInfo si)
        {
            var t=pi.PropertyType;
            while (typeof(Aggregate).IsAssignableFrom(t)) t=t.GetGenericArguments()[0];
            TypeInfo ti;
            if (!si.typesByFacade.TryGetValue(t, out ti))
                return false;
            return ti.isBasedOnSelectRecursive(si);
        }
    }
}//namespace 
