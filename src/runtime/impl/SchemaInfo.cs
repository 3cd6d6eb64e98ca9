/*
 * Builds, by reflection over the assembly of a schema facade type, the metadata tables the runtime
 * uses to look up entity and defined types, their attributes and aggregate factories. The
 * constructor runs in fixed passes. The first creates a TypeInfo per exported type of the schema
 * namespace and binds its factory and property delegates, then collects aggregate creators from
 * the schema implementation. The second links parents, children, inverse and redeclared
 * attributes, which needs every TypeInfo to exist already. The last records where attributes are
 * redeclared as derived and which inverse attributes point at them. buildBounds turns the
 * bracketed bound text of attribute and defined types into a Bounds chain.
 */
#pragma warning disable 1591

namespace Melvedex.Express.runtime.impl
{
    using Melvedex.Express.runtime.attributes;
    using Melvedex.Express.runtime.basetypes;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public class SchemaInfo
    {
        public Type facade = null;
        public Type impl = null;
        public string edmName = null;
        /// <summary>
        /// Holds every TypeInfo sorted by edmName; each TypeInfo's ord is its position in this
        /// array.
        /// </summary>
        public TypeInfo[] typesByIndex = null;
        public IDictionary<Type, TypeInfo> typesByFacade = new Dictionary<Type, TypeInfo>(); // all extends by facades
        public IDictionary<string, TypeInfo> typesByEdmName = new Dictionary<string, TypeInfo>(); // all extends by edmName
        public IDictionary<string, TypeInfo> typesByEdmNameUppercase = new Dictionary<string, TypeInfo>(); // all extends by edmName, but uppercase 		
        public IDictionary<Type, AggrInfo> aggrsByFacade = new Dictionary<Type, AggrInfo>();

        /// <summary>
        /// Every TypeInfo and AttrInfo the constructor builds comes from these two factories, so a
        /// subclass can override them to supply derived types; being called from the base
        /// constructor, an override runs before the subclass constructor body.
        /// </summary>
        protected virtual AttrInfo createAttrInfo()
        {
            return new AttrInfo();
        }

        protected virtual TypeInfo createTypeInfo()
        {
            return new TypeInfo();
        }

        /// <summary>
        /// Maps each open generic aggregate base to its kind; the aggregate pass climbs base types
        /// until one of these keys matches.
        /// </summary>
        public static IDictionary<Type, AggregateKind> aggrFacades = new Dictionary<Type, AggregateKind>
        {
            { typeof(ArrayType<>), AggregateKind.Array },
            { typeof(ListType<>), AggregateKind.List },
            { typeof(BagType<>), AggregateKind.Bag },
            { typeof(SetType<>), AggregateKind.Set },
            { typeof(InverseType<>), AggregateKind.Inverse }
        };

        /// <summary>
        /// t is the schema facade; _implStr names the implementation sub-namespace, and when it is
        /// null no impl types, entity factories or aggregate creators are bound.
        /// </summary>
        public SchemaInfo(Type t, String _implStr)
        {
            this.facade = t;
            if (_implStr != null)
                this.impl = t.Assembly.GetType( t.Namespace + ".impl." + _implStr + "." + t.Name + "_Impl" );
            this.edmName = t.Name;

            Type extT;
            // The property delegates of every entity and the factory of each non-SELECT defined
            // type are bound to static methods of this extension class.
            extT = facade.Assembly.GetType(facade.Namespace + ".extensions.idxaccess." + facade.Name + "_ExtensionsIdxaccess");

            int ii;
            object o;
            Type[] cl;
            TypeInfo ti;
            Type parentFacade;
            PropertyInfo[] attrs;
            AttrInfo ai;
            EDMAttribute attr;
            Type inner;
            // ------ 1st pass: only for creation of type infos
            cl = facade.Assembly.GetExportedTypes();
            for (ii = 0; ii < cl.Length; ii++)
            {
                // Skips the schema facade itself, types from other namespaces, enums and sealed
                // types.
                if (!cl[ii].Equals(facade) && cl[ii].Namespace.Equals(facade.Namespace) && !cl[ii].IsEnum && !cl[ii].IsSealed)
                {
                    ti = createTypeInfo();
                    ti.facade = cl[ii];
                    // Only the first custom attribute decides whether the type is an entity or a
                    // defined type; any other kind aborts construction.
                    o = ti.facade.GetCustomAttributes(false)[0];
                    if (o is EDMEntity) // entity
                    {
                        ti.edmName = ((EDMEntity)o).name;
                        ti.edmNameUpper = ti.edmName.ToUpperInvariant();
                        if (_implStr != null)
                        {
                            ti.impl = t.Assembly.GetType(ti.facade.Namespace + ".impl." + _implStr + "." + ti.facade.Name + "_Impl");
                        }
                        if (ti.impl != null)
                        {
                            // Binds the impl class's static __create method; without an impl,
                            // newInst stays null.
                            ti.newInst = (__create) Delegate.CreateDelegate(typeof(__create), ti.impl.GetMethod("__create"));
                        }
                        ti.getProp = (__getProperty) Delegate.CreateDelegate(typeof(__getProperty), extT.GetMethod(ti.facade.Name + "_getProperty"));
                        ti.setProp = (__setProperty) Delegate.CreateDelegate(typeof(__setProperty), extT.GetMethod(ti.facade.Name + "_setProperty"));
                        // DeclaredOnly keeps inherited properties out, so each entity lists only
                        // its own attributes and reaches inherited ones through the parent chain
                        // set in the second pass.
                        attrs = ti.facade.GetProperties( BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly );
                        ti.attrs = new AttrInfo[attrs.Length];
                        for (int j = 0; j < attrs.Length; j++)
                        {
                            // ord is the attribute's index in attrs; the property's first custom
                            // attribute must be an EDMAttribute.
                            ai = (ti.attrs[j] = createAttrInfo());
                            attr = (EDMAttribute)attrs[j].GetCustomAttributes(false)[0];
                            ai.ord = j;
                            ai.parent = ti;
                            ai.pi = attrs[j];
                            ai.edmName = attr.name;
                            ai.boundsList = buildBounds(attr.type);
                        }
                    }
                    else if (o is EDMDefinedType) // defined type
                    {
                        ti.boundsList = buildBounds(((EDMDefinedType)o).type);
                        ti.edmName = ((EDMDefinedType)o).name;
                        ti.edmNameUpper = ti.edmName.ToUpperInvariant();
                        ti.defType = ((EDMDefinedType)o).basedOn;
                        // SELECT types get no impl and no factory; every other defined type is its
                        // own impl.
                        ti.impl = ti.defType.Value == EDMDefinedTypeEnum.SELECT ? null : ti.facade;
                        if (ti.defType.Value != EDMDefinedTypeEnum.SELECT)
                        {
                            ti.newInst = (__create) Delegate.CreateDelegate(typeof(__create), extT.GetMethod("create" + ti.facade.Name));
                            // Takes the first generic argument of the nearest generic base class
                            // as the wrapped value type, e.g. a base of SomeBase<double> gives
                            // double.
                            for (inner = ti.facade.BaseType; inner != null; inner = inner.BaseType)
                            {
                                if (inner.IsGenericType)
                                {
                                    ti.defTypeValueType = inner.GetGenericArguments()[0];
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("Unknown attribute: " + o);
                    }
                    // Add throws on a duplicate facade, EDM name or upper-case name, so two EDM
                    // names differing only in case make construction fail.
                    typesByFacade.Add(ti.facade, ti);
                    typesByEdmName.Add(ti.edmName, ti);
                    typesByEdmNameUppercase.Add(ti.edmNameUpper, ti);
                }
            }
            // ord therefore follows alphabetical EDM-name order, not declaration order.
            this.typesByIndex = typesByFacade.Values.OrderBy(x => x.edmName).ToArray();
            for (int j = 0, cnt = this.typesByIndex.Length; j < cnt; j++)
            {
                this.typesByIndex[j].ord = j;
            }
            if (_implStr != null)
            {
                // this.impl must be resolvable here, since its public static __createAggr methods
                // are read.
                MethodInfo[] implMethods = this.impl.GetMethods(BindingFlags.Static | BindingFlags.Public);
                foreach (MethodInfo createAggrMeth in implMethods)
                {
                    if (createAggrMeth.Name.StartsWith("__createAggr"))
                    {
                        AggrInfo ain = new AggrInfo();
                        // The creator's return type is the aggregate facade and becomes the key in
                        // aggrsByFacade.
                        ain.facade = createAggrMeth.ReturnType;
                        ain.newInst = (__create)Delegate.CreateDelegate(typeof(__create), createAggrMeth);
                        // Climbs the generic definitions of the base types until a known aggregate
                        // base is found.
                        for (Type parentAggr = ain.facade.GetGenericTypeDefinition(); parentAggr != null; parentAggr = parentAggr.BaseType != null && parentAggr.BaseType.IsGenericType ? parentAggr.BaseType.GetGenericTypeDefinition() : parentAggr.BaseType)
                        {
                            // E.g. a generic return type MyList<Foo> deriving from ListType<Foo>
                            // starts at MyList<>, moves to ListType<> and matches kind List.
                            if (aggrFacades.ContainsKey(parentAggr))
                            {
                                ain.baseFacade = parentAggr;
                                break;
                            }
                        }
                        // A creator with no known aggregate ancestor cannot be classified, so
                        // construction aborts.
                        if (ain.baseFacade == null)
                        {
                            throw new Exception("Unknown Aggregate: " + ain.facade);
                        }
                        ain.kind = aggrFacades[ain.baseFacade];
                        aggrsByFacade.Add(ain.facade, ain);
                    }
                }
            }

            // ------ 2nd pass: only for filling extends/parent/children
            foreach (TypeInfo ti0 in typesByFacade.Values)
            {
                // Only entities take part here; defined types have defType set.
                if ( ti0.defType == null )
                {
                    // A class's parent is its base class unless that is EntityTypeBase; an
                    // interface has no base type, so it starts with no parent.
                    parentFacade = typeof(EntityTypeBase).Equals(ti0.facade.BaseType) ? null : ti0.facade.BaseType;
                    if (ti0.facade.IsInterface)
                    {
                        // An interface takes the most derived EntityType sub-interface it
                        // inherits: a candidate replaces the current pick only when it extends it,
                        // so with IC : IB : IA the result is IB whatever order GetInterfaces
                        // returns.
                        foreach (Type b in ti0.facade.GetInterfaces())
                        {
                            if (typeof(EntityType).IsAssignableFrom(b) && !typeof(EntityType).Equals(b) && (parentFacade == null || parentFacade.IsAssignableFrom(b)))
                            {
                                parentFacade = b;
                            }
                        }
                    }

                    if (parentFacade != null)
                    {
                        // The parent must itself be a registered type or the indexer throws;
                        // AddFirst puts later-visited children at the front.
                        ti0.parent = typesByFacade[parentFacade];
                        if (ti0.parent.children == null)
                        {
                            ti0.parent.children = new LinkedList<TypeInfo>();
                        }
                        ti0.parent.children.AddFirst(ti0);
                    }
                    for (int j = 0; j < ti0.attrs.Length; j++)
                    {
                        // This pass runs after every TypeInfo and AttrInfo exists, so the targets
                        // named in the attribute can be resolved.
                        attr = (EDMAttribute)ti0.attrs[j].pi.GetCustomAttributes(false)[0];
                        ti0.attrs[j].isDerivedBy = attr.isDerivedBy;
                        if (attr.isInverseFor != null)
                        {
                            // isInverseFor reads Type.attr: the text is split at the first dot,
                            // the type is found case-sensitively and the attribute
                            // case-insensitively among that type's own attributes.
                            ti0.attrs[j].isInverseFor = typesByEdmName[attr.isInverseFor.Substring(0, attr.isInverseFor.IndexOf('.'))].__getAttrByName(attr
                                .isInverseFor
                                .Substring(attr.isInverseFor.IndexOf('.') + 1));
                        }
                        if (attr.isRedeclarationOf != null)
                        {
                            // isRedeclarationOf names only a type; the redeclared attribute is
                            // looked up there under this attribute's own name.
                            ti0.attrs[j].isRedeclarationOf = typesByEdmName[attr.isRedeclarationOf].__getAttrByName(ti0.attrs[j].edmName);
                        }
                    }
                    // Builds the two name lookups that getAttrByNameDeepMostChild and
                    // getAttrByNameDeepMostParent read.
                    ti0.MakeAttrNameHashes();
                }
            }

            //create redeclaration attributes
            foreach (TypeInfo ti0 in typesByFacade.Values)
            {
                if (ti0.defType == null)
                {
                    if(ti0.parent != null) 
                    {
                        foreach (AttrInfo ai0 in ti0.attrs )
                        {
                            // Handles an attribute that redeclares an inherited one as derived:
                            // walking up, lastDeriveDeclaringClass tracks the highest type that
                            // still redeclares it as derived, and that type is listed on the plain
                            // declaration above it.
                            if (ai0.isDerivedBy != null && ai0.isRedeclarationOf != null)
                            {
                                TypeInfo lastDeriveDeclaringClass = ti0;
                                for (TypeInfo typeInHierarchy = ti0.parent; typeInHierarchy != null; typeInHierarchy = typeInHierarchy.parent)
                                {
                                    AttrInfo ai1 = typeInHierarchy.__getAttrByName(ai0.edmName);//atti gets type inheritance hierarchy
                                    if (ai1 != null && ai1.isDerivedBy != null && ai1.isRedeclarationOf != null)
                                    {
                                        lastDeriveDeclaringClass = typeInHierarchy;
                                    }
                                    if (ai1!=null && ai1.isDerivedBy == null && ai1.isRedeclarationOf == null)
                                    {
                                        if (ai1.redeclaredAsDerivedInTypes == null)
                                        {
                                            ai1.redeclaredAsDerivedInTypes = new List<TypeInfo>();
                                        }
                                        // With A declaring x and both B:A and C:B redeclaring it
                                        // as derived, visiting C sets lastDeriveDeclaringClass to
                                        // B and lists B on A.x; visiting B lists B again, which
                                        // this check skips.
                                        if (!ai1.redeclaredAsDerivedInTypes.Contains(lastDeriveDeclaringClass)) 
                                        {
                                            ai1.redeclaredAsDerivedInTypes.Add(lastDeriveDeclaringClass);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    foreach (AttrInfo ai0 in ti0.attrs)
                    { 
                        if (ai0.isInverseFor != null)
                        {
                            AttrInfo ai1 = ai0.isInverseFor;
                            // Climbs from the inverse target to the topmost declaration of the
                            // same name, stopping at the first parent whose own attributes lack
                            // it, so the inverse is registered there.
                            while (ai1.parent.parent != null)
                            {
                                AttrInfo ai2 = ai1.parent.parent.__getAttrByName(ai1.edmName);
                                if (ai2 != null)
                                {
                                    ai1 = ai2;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            // Each inverse attribute is recorded once on that declaration.
                            if (ai1.usedInInverseAttrs == null)
                            {
                                ai1.usedInInverseAttrs = new List<AttrInfo>();
                            }
                            if (!ai1.usedInInverseAttrs.Contains(ai0))
                            {
                                ai1.usedInInverseAttrs.Add( ai0 );
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses the first [low:high] group of typeStr and recurses on the text after its ']' for
        /// inner groups; null or text without '[' ends the chain with null.
        /// </summary>
        private Bounds buildBounds(String typeStr)
        {
            int openBracket = typeStr != null ? typeStr.IndexOf('[') : -1;
            if (openBracket == -1)
            {
                return null;
            } //the last downmost part
            // E.g. "[1:?] OF [2:3]" gives low 1 and high Int32.MaxValue, nested low 2 and high 3,
            // whose nested is null.
            Bounds bounds = new Bounds();
            // These defaults stay when a bound is empty or '?', and for both bounds when the group
            // has no ':'.
            bounds.low = 0;
            bounds.high = Int32.MaxValue;
            int colon = typeStr.IndexOf(':');
            int closeBracket = typeStr.IndexOf(']');
            if (colon != -1)
            {
                string lowStr = typeStr.Substring(openBracket + 1, colon - openBracket - 1).Trim();
                string highStr = typeStr.Substring(colon + 1, closeBracket - colon - 1).Trim();
                if (!"?".Equals(lowStr) && !"".Equals(lowStr))
                {
                    // A non-numeric low bound is not caught here and throws FormatException.
                    bounds.low = Int32.Parse(lowStr);
                }
                try
                {
                    if (!"?".Equals(highStr) && !"".Equals(highStr))
                    {
                        bounds.high = Int32.Parse(highStr); //usually 3:? 
                    }
                }
                catch (Exception)
                {
                    bounds.high = 0; //means atti's instance valueset stay empty
                }
            }
            bounds.nested = buildBounds(typeStr.Substring(closeBracket + 1,typeStr.Length - closeBracket - 1)); // recursion for nested
            return bounds;
        }
    }
}
#pragma warning restore 1591
