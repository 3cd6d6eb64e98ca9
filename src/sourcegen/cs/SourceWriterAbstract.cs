/*
 * Generates C# source text for one schema module: a file per entity, defined type, select or enum,
 * then a module class and four extension classes. MakeSources drives the run by calling
 * WriteNamedType for each non-predefined type, then WriteModule, then WriteExtensions. While each
 * type is rendered, WriteNamedTypeContent also appends members to four shared StringBuilder
 * buffers: Java-style accessors, model factory methods, property helpers and index-based
 * accessors. Only WriteExtensions writes those buffers out, so it has to run after every type has
 * been rendered, or the extension files come out partial. Option flags are read from the
 * comma-delimited options string of the base writer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melvedex.Express.oo.model;
using Sharpen;

namespace Melvedex.Express.sourcegen.cs
{
    /// <summary>
    /// The four buffers are never cleared, so their content covers every type this instance has
    /// rendered.
    /// </summary>
    public class SourceWriterAbstract : SourceWriter
    {
        /// <summary>
        /// Receives Java-style getX/setX extension methods when the ExtJava option is set.
        /// </summary>
        protected internal StringBuilder extensionJava = new StringBuilder();
        /// <summary>
        /// Receives newX factory extension methods on the module class when the ExtModel option is
        /// set.
        /// </summary>
        protected internal StringBuilder extensionModel = new StringBuilder();
        /// <summary>
        /// Receives the _new/_newIfNull/_cast/_noNull helpers as static extension methods when
        /// ExtProperties is set; otherwise those helpers go into the type body itself.
        /// </summary>
        protected internal StringBuilder extensionProperties = new StringBuilder();
        /// <summary>
        /// Receives the per-entity index-based getter and setter switches and the defined-type
        /// create methods, whatever the options.
        /// </summary>
        protected internal StringBuilder extensionIdxAccess = new StringBuilder();

        public SourceWriterAbstract(Module module)
                            : base(module)
        {
            // Seeds the index-access class with the NoWrite helper. The generated _getProperty and
            // _setProperty switches call it for properties they may not read or write, so it is in
            // place before any type appends those calls.
            extensionIdxAccess.Append("  static private void NoWrite() { throw new NoWriteException(\"Not allowed to access protected field.\"); } \n\n ");
        }

        /// <exception cref="System.Exception"></exception>
        protected internal virtual void WriteExtensions(string folder)
        {
            // The two arrays are parallel: position idx pairs a buffer with its name, which is
            // used as the namespace suffix and, capitalised, in the class name and the file name.
            StringBuilder[] ext = { extensionJava, extensionModel, extensionProperties, extensionIdxAccess };
            string[] extNames = { "java", "model", "properties", "idxaccess" };
            for (int idx = 0; idx < ext.Length; idx++)
            {
                // Only the first letter is raised: for module IFC4, "idxaccess" becomes
                // "Idxaccess", giving class IFC4_ExtensionsIdxaccess in namespace
                // ...IFC4.extensions.idxaccess, written to IFC4_ExtensionsIdxaccess.cs.
                string extNameUC = extNames[idx].Substring(0, 1).ToUpper() + extNames[idx].Substring(1);
                StringBuilder sb = new StringBuilder();
                SourceWriterHelper.AddCommonImports(sb);
                sb.Append("using Melvedex.Express.schemas." + module.name + ";\n\n");
                sb.Append("namespace Melvedex.Express.schemas." + module.name + ".extensions." + extNames[idx] + " { \n\n");
                sb.Append( "  public static class " + module.name + "_Extensions" + extNameUC + " { \n\n");
                // The object overload inserts the buffer's text; an empty buffer still yields a
                // file holding an empty static class.
                sb.Append((object)ext[idx]);
                sb.Append("  } \n");
                sb.Append("} \n");
                String2File(new FilePath(folder, module.name + "_Extensions" + extNameUC + ".cs"), sb.ToString());
            }
        }

        /// <exception cref="System.Exception"></exception>
        protected internal virtual void WriteModule(string folder)
        {
            StringBuilder sb = new StringBuilder();
            SourceWriterHelper.AddCommonImports(sb);
            // The result is parsed as a comma-separated list of Type.attribute entries; null makes
            // the loop below run zero times.
            string hashAttrs = GetHashAttributes();
            sb.Append("namespace Melvedex.Express.schemas." + module.name + " { \n\n");
            sb.Append("  [EDMSchema(\"" + module.name + "\")]\n");
            sb.Append("  public abstract class " + module.name + " : ModelType { \n\n");
            foreach (string typeAttr in (hashAttrs == null) ? new string[0]
                    : Sharpen.Extensions.Split(hashAttrs, ","))
            {
                // Each entry splits at its first dot: "Door.Code" gives type Door and attribute
                // Code, which leads to a generated method selectDoorByCode.
                string typeName = Sharpen.Runtime.Substring(typeAttr, 0, typeAttr.IndexOf('.'));
                string typeAttrName = Sharpen.Runtime.Substring(typeAttr, typeAttr.IndexOf('.') + 1);
                // Only properties declared directly on the looked-up type are searched, not
                // inherited ones; if two properties share the name, the last match wins.
                IfaceOrCls ifaceOrCls = (IfaceOrCls)Sharpen.Extensions.Get<string, NamedType>(module.typesByName, typeName);
                Prop prop = null;
                for (int propIdx = 0; propIdx < ifaceOrCls.props.Length; propIdx++)
                {
                    if (typeAttrName.Equals(ifaceOrCls.props[propIdx].name))
                    {
                        prop = ifaceOrCls.props[propIdx];
                    }
                }
                // The select method's parameter type is rendered the same way as the property's
                // declared type, so callers pass a value of the attribute's own type.
                string propType = MakePropertyTypeName(prop, options, null, true, false);
                sb.Append("    public " + typeName + " select" + typeName + "By" + typeAttrName + "(" + propType + " value) { return (" + typeName + ")selectInstancesByHashAttribute(typeof(" + typeName + "), \"" + typeAttrName + "\", value); } \n");
            }
            // Only the IFC2X3, IFC2X4 and IFC4 modules, matched without regard to case, get the
            // GUID and owner-history auto-setter install methods.
            if (Sharpen.Runtime.EqualsIgnoreCase(module.name, "IFC2X3") || Sharpen.Runtime.EqualsIgnoreCase(module.name, "IFC2X4") || Sharpen.Runtime.EqualsIgnoreCase(module.name, "IFC4"))
            {
                sb.Append("    public void useIfcGUIDAutoSetter(GUIDProvider provider = null) { IfcGUIDAutoSetter.InstallForModel(this, provider); } \n");
                sb.Append("    public void useIfcOwnerHistoryAutoSetter(IfcOwnerHistory ownerHistoryInstance) { IfcOwnerHistoryAutoSetter.InstallForModel(this, ownerHistoryInstance); } \n");
            }
            sb.Append("  } \n");
            sb.Append("} \n");
            String2File(new FilePath(folder, module.name + ".cs"), sb.ToString());
        }

        /// <exception cref="System.Exception"></exception>
        protected internal virtual void WriteNamedType(FilePath _file, IfaceOrCls nt)
        {
            // Predefined types are not rendered. MakeSources already filters them out, and this
            // check covers any other caller.
            if (nt is ClsPredef)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            SourceWriterHelper.AddCommonImports(sb);
            sb.Append("namespace Melvedex.Express.schemas." + module.name + " { \n\n");
            WriteNamedTypeContent(sb, nt);
            sb.Append("} \n");
            String2File(_file, sb.ToString());
        }

        protected internal virtual void WriteAnnot(StringBuilder sb, Annot annot)
        {
            // Renders [type("name",key=value,...)]. Values are inserted as raw text, so each must
            // already be valid C# attribute argument text, such as a quoted string or a literal. A
            // null params map yields only the name argument.
            sb.Append("[" + annot.type + "(\"" + annot.name + "\"");
            if (annot.@params != null)
            {
                foreach (string key in annot.@params.Keys)
                {
                    sb.Append("," + key + "=" + annot.@params[key] + string.Empty);
                }
            }
            sb.Append(")] \n");
        }

        /// <exception cref="System.Exception"></exception>
        protected internal virtual void WriteNamedTypeContent(StringBuilder sb, IfaceOrCls nt)
        {
            // A flag matches only when its token is enclosed by commas, so the options string
            // needs a leading and a trailing comma, e.g. ",New,Cast,".
            bool supportCreateModelMethods = options.Contains(",New,");
            bool supportCreateModelMethodsIfNull = options.Contains(",NewIfNull,");
            bool supportCreateModelCastMethods = options.Contains(",Cast,");
            bool supportCreateModelNoNull = options.Contains(",NoNull,");
            bool supportExtensionJava = options.Contains(",ExtJava,");
            bool supportExtensionModel = options.Contains(",ExtModel,");
            bool supportExtensionProperties = options.Contains(",ExtProperties,");
            bool isNamedTypeEnum = nt is ClsPredefEnum;
            if (nt.annot != null)
            {
                WriteAnnot(sb, nt.annot);
            }
            // Keyword choice: a ClsPredefEnum becomes enum, kind CLASS a class, ABSTRACT an
            // abstract class, and every other kind an interface.
            sb.Append("public " + (isNamedTypeEnum ? "enum" : (nt.kind == IfaceOrCls.CLASS) ? "class" : (nt.kind == IfaceOrCls.ABSTRACT) ? "abstract class" : "interface") + " " + nt.name);
            if (nt.extend != null && nt.extend.Length > 0)
            {
                for (int x = 0; x < nt.extend.Length; x++)
                {
                    sb.Append((x == 0 ? " : " : ",") + SourceWriter.FixGenTypeName(nt.extend[x].name, false));
                }
            }
            if (nt.impl != null && nt.impl.Length > 0)
            {
                for (int x = 0; x < nt.impl.Length; x++)
                {
                    // Implemented types follow the extended ones. The first gets the colon only
                    // when nothing was extended: extend A with impl I, J gives " : A,I,J".
                    sb.Append((x == 0 && (nt.extend == null || nt.extend.Length == 0) ? " : " : ",") + SourceWriter.FixGenTypeName(nt.impl[x].name, false));
                }
            }
            sb.Append(" { \n\n");
            if (nt.constructors != null)
            {
                for (int constrIdx = 0; constrIdx < nt.constructors.Length; constrIdx++)
                {
                    sb.Append("  public " + nt.name + "(");
                    for (int x = 0; x < nt.constructors[constrIdx].Length; x++)
                    {
                        // Parameters are named v, v1, v2 and so on. A constructor over (A, B, C)
                        // becomes public X(A v, B v1, C v2) : base(v, v1, v2) { }, which only
                        // forwards to the base.
                        sb.Append((x == 0 ? string.Empty : ", ") + SourceWriter.FixGenTypeName(nt.constructors[constrIdx][x].name, false) + " v" + (x == 0 ? string.Empty : string.Empty + x));
                    }
                    sb.Append(") : base(");
                    for (int x = 0; x < nt.constructors[constrIdx].Length; x++)
                    {
                        sb.Append((x == 0 ? string.Empty : ", ") + "v" + (x == 0 ? string.Empty : string.Empty + x));
                    }
                    sb.Append(") { } \n");
                }
                sb.Append("\n");
            }
            // This is the fully qualified module class, e.g. Melvedex.Express.schemas.IFC4.IFC4.
            // It is the receiver of the model factory extensions and, via typeof, the first
            // argument of createDummy.
            string type = "Melvedex.Express.schemas." + module.name + "." + module.name;
            string classOfType = "typeof(" + type + ")";
            // Parallel lists indexed by property position in nt.props, feeding the index accessor
            // switches below. One entry is added for every property, whether or not that property
            // is emitted.
            AList<string> propTypes = new AList<string>();
            AList<int> propKinds = new AList<int>();

            string propType;
            // Properties
            for (int propIdx = 0; nt.props != null && propIdx < nt.props.Length; propIdx++)
            {
                Prop prop = nt.props[propIdx];
                propType = MakePropertyTypeName(prop, options, null, true, false);
                propTypes.Add(propType);
                // Every property of an abstract class is declared abstract.
                string abstractModifier = (nt.kind == IfaceOrCls.ABSTRACT) ? ("abstract ") : (string.Empty);
                string getsetModifier = (prop.access == PropAccessEnum.NoAccess) ? ("protected") : "public";
                string setModifier = (prop.access == PropAccessEnum.PublicGet) ? ("protected ") : (string.Empty);
                // Access kind codes: 0 for NoAccess (protected get and set), 1 for PublicGet
                // (public get, protected set), 2 for everything else (fully public).
                propKinds.Add((!"public".Equals(getsetModifier)) ? 0 : (!"protected ".Equals(setModifier)) ? 2 : 1);
                // Interface members get no access modifier, as C# interface members are implicitly
                // public.
                string memberModifier = (nt.kind != IfaceOrCls.IFACE) ? getsetModifier : (string.Empty);
                StringBuilder sbContr = sb;
                string parms = string.Empty;
                string parmsPrefix = string.Empty;
                string modifier = getsetModifier;
                // With ExtProperties the helpers move into the shared extension class. They become
                // static, take the instance as a this parameter, and reach members through "obj."
                // instead of the implicit instance.
                if (supportExtensionProperties)
                {
                    sbContr = extensionProperties;
                    parms = "this " + nt.name + " obj";
                    parmsPrefix = "obj.";
                    modifier = getsetModifier + " static";
                }
                // Interfaces receive only their public properties; classes receive all of them.
                if ("public".Equals(getsetModifier) || nt.kind != IfaceOrCls.IFACE)
                {
                    // Append get/set property
                    if (prop.annot != null)
                    {
                        sb.Append("  ");
                        WriteAnnot(sb, prop.annot);
                    }
                    // For PublicGet properties the setter carries protected; on an interface such
                    // a setter is left out, which makes the property get-only there.
                    sb.Append("  " + abstractModifier + memberModifier + " " + propType + " " + prop.name + " { get; " + ((!"protected ".Equals(setModifier) || nt.kind != IfaceOrCls.IFACE) ? setModifier + " set;" : string.Empty) + " } \n");
                    if (supportExtensionJava)
                    {
                        // Append extension
                        if ("public".Equals(getsetModifier) && !"protected ".Equals(setModifier))
                        {
                            extensionJava.Append("  public static " + propType + " set" + prop.name + "(this " + nt.name + " obj, " + propType + " value) { obj." + prop.name + " = value; return obj." + prop.name + "; } \n");
                        }
                        if ("public".Equals(getsetModifier))
                        {
                            extensionJava.Append("  public static " + propType + " get" + prop.name + "(this " + nt.name + " obj) { return obj." + prop.name + "; } \n\n");
                        }
                    }
                    // Creation helpers are considered only for stored, non-inverse properties
                    // whose type is an IfaceOrCls.
                    if (!prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY) && !prop.annot.@params.ContainsKey(Annot.ISINVERSEFOR) && (prop.ptype is IfaceOrCls))
                    {
                        // Aggregate branch: either the property itself is a collection (aggrs is
                        // set) or its type is a defined type based on an aggregate. Its _new takes
                        // no type argument, and _newIfNull needs both the New and NewIfNull
                        // options.
                        if (prop.aggrs != null || (((IfaceOrCls)prop.ptype).annot != null && ("EDMDefinedTypeEnum.AGGREGATE").Equals(Sharpen.Extensions.Get<string, string>(((IfaceOrCls)prop.ptype).annot.@params, Annot.BASEDON))))
                        {
                            // If aggregate,_new should provide association to parent instance
                            if (supportCreateModelMethods)
                            {
                                sb.Append("  " + abstractModifier + memberModifier + " " + propType + " " + prop.name + "_new(); \n");
                            }
                            if (supportCreateModelMethods && supportCreateModelMethodsIfNull)
                            {
                                sbContr.Append("  " + modifier + " " + propType + " " + prop.name + "_newIfNull(" + parms + ") { return " + parmsPrefix + prop.name + " ?? " + parmsPrefix + prop.name + "_new(); } \n");
                            }
                            if (supportCreateModelNoNull)
                            {
                                // _noNull returns the current value, or a dummy from
                                // ModelType.createDummy for the property type when the value is
                                // null.
                                sbContr.Append("  " + modifier + " " + propType + " " + prop.name + "_noNull(" + parms + ") { return " + parmsPrefix + prop.name + " ?? (" + propType + ")ModelType.createDummy(" + classOfType + ", typeof(" + propType + ")); } \n");
                            }
                        }
                        else if (prop.aggrs == null && ((IfaceOrCls)prop.ptype).annot != null && !((IfaceOrCls)prop.ptype).annot.@params.ContainsKey(Annot.BASEDON))
                        {
                            // If entity, _new should only be passed the attributes not being the parent instancefor IfcRelContainedInSpatialStructure type==IfcElement
                            if (supportCreateModelMethods)
                            {
                                // Entity branch, chosen when the property type's annotation has no
                                // BASEDON key. Here _new takes a System.Type, so that a subtype
                                // can be created.
                                sb.Append("  " + abstractModifier + memberModifier + " " + propType + " " + prop.name + "_new(System.Type type); \n");
                            }
                            if (supportCreateModelMethods)
                            {
                                // _new<T> passes typeof(T) and casts the result, and _new() calls
                                // _new<propType>(), so both end in the System.Type overload
                                // declared above.
                                sbContr.Append("  " + modifier + " T " + prop.name + "_new<T>(" + parms + ") where T : " + propType + " { return (T)(" + parmsPrefix + prop.name + "_new(typeof(T))); } \n");
                                sbContr.Append("  " + modifier + " " + propType + " " + prop.name + "_new(" + parms + ") { return " + parmsPrefix + prop.name + "_new<" + propType + ">(); } \n");
                            }
                            if (supportCreateModelMethods && supportCreateModelMethodsIfNull)
                            {
                                sbContr.Append("  " + modifier + " " + propType + " " + prop.name + "_newIfNull<T>(" + parms + ") where T : " + propType + " { return " + parmsPrefix + prop.name + " ?? " + parmsPrefix + prop.name + "_new<T>(); } \n");
                                sbContr.Append("  " + modifier + " " + propType + " " + prop.name + "_newIfNull(" + parms + ") { return " + parmsPrefix + prop.name + "_newIfNull<" + propType + ">(); } \n");
                            }
                            if (supportCreateModelCastMethods)
                            {
                                // _cast<T> yields default(T) when the value is null or not
                                // assignable to T, and the value cast to T otherwise.
                                sbContr.Append("  " + modifier + " T " + prop.name + "_cast<T>(" + parms + ") where T : " + propType + " { " + propType + " val = " + parmsPrefix + prop.name + "; if ((val == null) || !(typeof(T).IsAssignableFrom(val.GetType()))) return default(T); else return (T)val; } \n");
                            }
                            if (supportCreateModelNoNull)
                            {
                                sbContr.Append("  " + modifier + " " + propType + " " + prop.name + "_noNull(" + parms + ") { return " + parmsPrefix + prop.name + " ?? (" + propType + ")ModelType.createDummy(" + classOfType + ", typeof(" + propType + ")); } \n");
                            }
                            if (supportCreateModelCastMethods && supportCreateModelNoNull)
                            {
                                // _castNoNull uses _cast<T> and falls back to a dummy of T from
                                // createDummy when that returns null.
                                sbContr.Append("  " + modifier + " T " + prop.name + "_castNoNull<T>(" + parms + ") where T : " + propType + " { " + propType + " val = " + parmsPrefix + prop.name + "_cast<T>(); if (val != null) return (T)val; else return (T)ModelType.createDummy(" + classOfType + ", typeof(T)); } \n");
                            }
                        }
                        else if (prop.aggrs == null && ((IfaceOrCls)prop.ptype).annot != null && ("EDMDefinedTypeEnum.SELECT").Equals(Sharpen.Extensions.Get<string, string>(((IfaceOrCls)prop.ptype).annot.@params, Annot.BASEDON)))
                        {
                            // Select branch: it has the same System.Type-based _new as entities,
                            // but only generic helpers are emitted, with no parameterless _new and
                            // no plain _noNull.
                            if (supportCreateModelMethods)
                            {
                                sb.Append("  " + abstractModifier + memberModifier + " " + propType + " " + prop.name + "_new(System.Type type); \n");
                            }
                            if (supportCreateModelMethods)
                            {
                                sbContr.Append("  " + modifier + " T " + prop.name + "_new<T>(" + parms + ") where T : " + propType + " { return (T)(" + parmsPrefix + prop.name + "_new(typeof(T))); } \n");
                            }
                            if (supportCreateModelMethods && supportCreateModelMethodsIfNull)
                            {
                                sbContr.Append("  " + modifier + " T " + prop.name + "_newIfNull<T>(" + parms + ") where T : " + propType + " { return (T)(" + parmsPrefix + prop.name + " ?? " + parmsPrefix + prop.name + "_new<T>()); } \n");
                            }
                            if (supportCreateModelCastMethods)
                            {
                                sbContr.Append("  " + modifier + " T " + prop.name + "_cast<T>(" + parms + ") where T : " + propType + " { " + propType + " val = " + parmsPrefix + prop.name + "; if ((val == null) || !(typeof(T).IsAssignableFrom(val.GetType()))) return default(T); else return (T)val; } \n");
                            }
                            if (supportCreateModelCastMethods && supportCreateModelNoNull)
                            {
                                sbContr.Append("  " + modifier + " T " + prop.name + "_castNoNull<T>(" + parms + ") where T : " + propType + " { " + propType + " val = " + parmsPrefix + prop.name + "_cast<T>(); if (val != null) return (T)val; else return (T)ModelType.createDummy(" + classOfType + ", typeof(T)); } \n");
                            }
                        }
                    }
                    sb.Append("\n");
                }
            }
            // Index accessors are produced for types whose annotation has no BASEDON key, the same
            // test the entity branch applies to property types. Defined types, selects and
            // unannotated types get none.
            if (nt.annot != null && !nt.annot.@params.ContainsKey(Annot.BASEDON))
            {
                StringBuilder sb2 = extensionIdxAccess;
                sb2.Append("  static public object " + nt.name + "_getProperty(object o, int propertyIdx) { \n");
                sb2.Append("    " + nt.name + " _o = (" + nt.name + ")o; \n");
                sb2.Append("    switch (propertyIdx) { \n");
                // Case numbers are positions in nt.props and cover this type's own properties
                // only. Reading a kind 0 property calls NoWrite; kinds 1 and 2 return the value.
                for (int propNo = 0; nt.props != null && propNo < nt.props.Length; propNo++)
                {
                    sb2.Append("        case " + propNo + ": " + ((propKinds[propNo] == 0) ? "NoWrite(); return null;" : ("return _o." + nt.props[propNo].name + ";")) + " \n");
                }
                sb2.Append("        default: throw new System.Exception(\"Property index not found: \" + propertyIdx); \n");
                sb2.Append("    } \n");
                sb2.Append("  } \n");
                sb2.Append("  static public void " + nt.name + "_setProperty(object o, int propertyIdx, object value) { \n");
                sb2.Append("    " + nt.name + " _o = (" + nt.name + ")o; \n");
                sb2.Append("    switch (propertyIdx) { \n");
                for (int propNo = 0; nt.props != null && propNo < nt.props.Length; propNo++)
                {
                    // Only kind 2 assigns, casting the boxed value to the recorded property type;
                    // kinds 0 and 1 call NoWrite. Props (a: kind 2, b: kind 1) give case 0
                    // assigning a and case 1 calling NoWrite.
                    sb2.Append("        case " + propNo + ": " + ((propKinds[propNo] == 2) ? ("_o." + nt.props[propNo].name + " = (" + propTypes[propNo] + ")value; return;") : "NoWrite(); return;") + " \n");
                }
                sb2.Append("        default: throw new System.Exception(\"Property index not found: \" + propertyIdx); \n");
                sb2.Append("    } \n");
                sb2.Append("  } \n\n");
            }

            // Constructors creators
            if (nt.annot != null && !nt.annot.@params.ContainsKey(Annot.BASEDON) && !("true").Equals(Sharpen.Extensions.Get<string, string>(nt.annot.@params, Annot.ISABSTRACT)))
            {
                if (supportExtensionModel)
                {
                    // Parameterless factory: newX on the module class calls create with the type
                    // alone.
                    extensionModel.Append("  public static " + nt.name + " new" + nt.name + "(this " + type + " obj) { return (" + nt.name + ")obj.create(typeof(" + nt.name + ")); } \n");
                    IDictionary<string, bool> dedupAttrs = new Dictionary<string, bool>();
                    IDictionary<string, Prop> dedupAttr2Prop = new Dictionary<string, Prop>();
                    AList<IfaceOrCls> namedTypeHierarchy = new AList<IfaceOrCls>();
                    // The chain follows only the first extended type: nt, its parent, its
                    // grandparent, up to a type that extends nothing. Both passes below walk it
                    // from the root down.
                    for (IfaceOrCls ht = nt; ht != null; ht = ((ht.extend == null || ht.extend.Length == 0) ? null : ht.extend[0]))
                    {
                        namedTypeHierarchy.Add(ht);
                    }
                    // First pass, over redeclarations: dedupAttr2Prop keeps the most derived prop
                    // for each attribute name, and dedupAttrs turns true once any redeclaration of
                    // that name in the chain is derived.
                    for (int htIdx = namedTypeHierarchy.Count - 1; htIdx >= 0; htIdx--)
                    {
                        IfaceOrCls htx = ((IfaceOrCls)namedTypeHierarchy[htIdx]);
                        for (int propIdx = 0; htx.props != null && propIdx < htx.props.Length; propIdx++)
                        {
                            Prop prop = htx.props[propIdx];
                            if (dedupAttrs.ContainsKey(prop.annot.name) || prop.annot.@params.ContainsKey(Annot.ISREDECLARATIONOF))
                            {
                                dedupAttr2Prop[prop.annot.name] = prop;
                                if (!dedupAttrs.ContainsKey(prop.annot.name) || prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY))
                                {
                                    dedupAttrs[prop.annot.name] = prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY);
                                }
                            }
                        }
                    }
                    StringBuilder sbArgs = new StringBuilder();
                    StringBuilder sbArgsDummy = new StringBuilder();
                    for (int htIdx = namedTypeHierarchy.Count - 1; htIdx >= 0; htIdx--)
                    {
                        IfaceOrCls htx = ((IfaceOrCls)namedTypeHierarchy[htIdx]);
                        for (int propIdx = 0; htx.props != null && propIdx < htx.props.Length; propIdx++)
                        {
                            Prop prop = htx.props[propIdx];
                            propType = MakePropertyTypeName(prop, options, null, true, false);
                            // Second pass builds the argument list from the root down. It skips
                            // derived, inverse and redeclaring props, and names flagged as derived
                            // by a redeclaration.
                            if (!prop.annot.@params.ContainsKey(Annot.ISDERIVEDBY) && !prop.annot.@params.ContainsKey(Annot.ISINVERSEFOR) && !prop.annot.@params.ContainsKey(Annot.ISREDECLARATIONOF) && (!dedupAttrs.ContainsKey(prop.annot.name) || !dedupAttrs[prop.annot.name]))
                            {
                                // A redeclared attribute takes the name of its most derived
                                // declaration, while propType was computed from the current prop
                                // before the swap.
                                if (dedupAttr2Prop.ContainsKey(prop.annot.name) && (object)prop != (object)dedupAttr2Prop[prop.annot.name])
                                {
                                    prop = dedupAttr2Prop[prop.annot.name];
                                }
                                // Every argument defaults to null, so callers can pass any subset
                                // by name.
                                sbArgs.Append(", " + propType + " " + prop.name + " = null");
                                sbArgsDummy.Append(", " + prop.name);
                            }
                        }
                    }
                    if (sbArgs.Length > 0)
                    {
                        // Substring(2) drops the leading ", ": arguments a and b give sbArgs ", T1
                        // a = null, T2 b = null" and the initializer {a, b}. No overload is
                        // emitted when no argument was collected.
                        extensionModel.Append("  public static " + nt.name + " new" + nt.name + "(this " + type + " obj" + sbArgs + ") { return (" + nt.name + ")obj.create(typeof(" + nt.name + "), new object[]{" + sbArgsDummy.ToString().Substring(2) + "}); } \n");
                    }
                }
            }

            // Defined types that are not selects get conversion operators and a create method.
            if (nt.annot != null && nt.annot.@params.ContainsKey(Annot.BASEDON) && !("EDMDefinedTypeEnum.SELECT").Equals(Sharpen.Extensions.Get<string, string>(nt.annot.@params, Annot.BASEDON)))
            {
                // Cast methods
                IfaceOrCls propIface = nt.constructors[1][0];
                sb.Append("  static public implicit operator " + nt.name + "(" + propIface.name + " value) { return new " + nt.name + "(value); } \n");
                if (("EDMDefinedTypeEnum.AGGREGATE").Equals(Sharpen.Extensions.Get<string, string>(nt.annot.@params, Annot.BASEDON)))
                {
                    // The element type is the text between the first '<' and the last '>' of the
                    // wrapped type's name; for List<Foo> it is Foo.
                    string entityType = Sharpen.Runtime.Substring(propIface.name, propIface.name.IndexOf('<') + 1, propIface.name.LastIndexOf('>'));
                    sb.Append("  static public implicit operator " + nt.name + "(" + entityType + "[] value) { return (" + propIface.name + ")value; } \n");
                    NamedType elementNamedType = Sharpen.Extensions.Get<string, NamedType>(module.typesByName, entityType);
                    // Elements that resolve to an interface-kind type in the module get no
                    // single-value conversion. Other element types, including names not found in
                    // the module, do, and the value is wrapped in a one-element array.
                    bool isEntity = (elementNamedType != null && elementNamedType is IfaceOrCls && ((IfaceOrCls)elementNamedType).kind == IfaceOrCls.IFACE);
                    if (!isEntity)
                    {
                        sb.Append("  static public implicit operator " + nt.name + "(" + entityType + " value) { return (" + propIface.name + ")(new " + entityType + "[]{value}); } \n");
                    }
                }
                // The create method goes into the index-access class; it takes a boxed value and
                // casts it to the wrapped type.
                StringBuilder sbx = extensionIdxAccess;
                sbx.Append("  static public " + nt.name + " create" + nt.name + "(object o) { \n");
                sbx.Append("    return new " + nt.name + "((" + propIface.name + ")o); \n");
                sbx.Append("  } \n\n");
            }
            if (isNamedTypeEnum)
            {
                // Enum items are joined by commas, the first one indented, with no trailing comma.
                for (int itemIdx = 0; itemIdx < ((ClsPredefEnum)nt).items.Length; itemIdx++)
                {
                    sb.Append((itemIdx == 0 ? ("  ") : (",")) + ((ClsPredefEnum)nt).items[itemIdx]);
                }
                sb.Append("\n\n");
            }
            sb.Append("} \n\n");
        }

        /// <exception cref="System.Exception"></exception>
        public override void MakeSources(string folder)
        {
            // Each non-predefined IfaceOrCls gets its own file, named after it. The dictionary's
            // enumeration order also sets the order of members in the shared buffers.
            foreach (NamedType nt in module.typesByName.Values)
            {
                if (nt is IfaceOrCls && !(nt is ClsPredef))
                {
                    WriteNamedType(new FilePath(folder, nt.name + ".cs"), (IfaceOrCls)nt);
                }
            }
            // The module and extension files come last, because WriteExtensions writes out the
            // buffers that the type loop filled.
            WriteModule(folder);
            WriteExtensions(folder);
        }
    }
}
