/*
 * Writes every entity model.selectInstances returns into one XML document, each with an i-prefixed
 * numeric id. Roots are numbered before anything is written. An entity met only as a value is
 * written as an xsi:nil reference, numbered and queued, and serialize drains the queue after the
 * roots so each entity is written in full once. writeProp chooses text, reference or collection
 * for each value, and writeCollection turns simple items into space-separated text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.runtime.io;
using System.Reflection;
using System.Xml;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace Melvedex.Express.runtime.impl {


public class IsoP28XmlSerializer : CommonImportExport {
	private class InstanceComparer : EqualityComparer<object> {
		public override bool Equals(object o1, object o2) {
			return o1 == o2;
		}

		public override int GetHashCode(object o1) {
			return o1.GetHashCode();
		}
	}
	protected const string expNS = "urn:oid:1.0.10303.28.2.1.1";
	protected const string xsiNS = "http://www.w3.org/2001/XMLSchema-instance";
	/// <summary>
	/// Scratch buffer, reused across calls, for an entity's type chain of up to 100 levels, filled
	/// most derived first.
	/// </summary>
	protected TypeInfo[] tmpList = new TypeInfo[100];

	/// <summary>
	/// Maps each numbered entity to its id; an entity found here is never numbered or queued again.
	/// </summary>
	protected IDictionary<object, int> xmlIDsByObj;
	protected Queue<object> objToProcess;
	protected int lastID;

	protected XmlWriter xml;
	protected string ifcNS = "http://www.iai-international.org/ifcXML2/RC2/IFC2X2_FINAL";

	public IsoP28XmlSerializer(ModelType model, bool allowsConcurrency): base(model, allowsConcurrency) {
	}

	public void serialize(XmlWriter xmlWriter) {
		IEnumerable<EntityType> rootObjects = model.selectInstances<EntityType>(true);
		this.xml = xmlWriter;
		xml.WriteStartDocument();
		xmlIDsByObj = new Dictionary<object, int>();
		objToProcess = new Queue<object>();
		lastID = 1;
		xml.WriteStartElement("doc", "iso_10303_28", expNS);
			xml.WriteAttributeString("version", "2.0");
			xml.WriteAttributeString("xmlns", "xsi", "http://www.w3.org/2000/xmlns/", xsiNS);
			xml.WriteStartElement("doc", "express", expNS);
				xml.WriteAttributeString("id", "exp_1");
				xml.WriteAttributeString("schema_name", "IFC2X3");
				xml.WriteAttributeString("external", "");
			xml.WriteEndElement();
			xml.WriteStartElement("doc", "schema_population", expNS);
				xml.WriteAttributeString("governed_sections", "uos_1");
				xml.WriteAttributeString("governing_schema", "exp_1");
				xml.WriteAttributeString("determination_method", "SECTION_BOUNDARY");
			xml.WriteEndElement();
			xml.WriteStartElement("exp", "uos", expNS);
				xml.WriteAttributeString("id", "uos_1");
				xml.WriteAttributeString("description", "");
				xml.WriteAttributeString("schema", "exp_1");
				xml.WriteAttributeString("configuration", "default");
				xml.WriteAttributeString("edo", "");
				xml.WriteAttributeString("xmlns", "ifc", "http://www.w3.org/2000/xmlns/", ifcNS);
				// Numbering all roots first lets references to a root reuse its id, e.g. with
				// three roots the first other entity referenced gets i4.
				foreach (EntityType o in rootObjects) xmlIDsByObj.Add(o, lastID++);
				// Writing a queued entity may queue more, so the loop below runs until no new
				// referenced entity is left.
				foreach (EntityType c in rootObjects) writeClass(c, false);
				while (objToProcess.Count > 0) writeClass(objToProcess.Dequeue(), false);
			xml.WriteEndElement();
		xml.WriteEndElement();
		xml.WriteEndDocument();
		xml.Flush();
	}

	/// <summary>
	/// Writes a builtin wrapper element, a defined-type element holding its value, or an entity
	/// element. With asRef the entity element holds only ref and xsi:nil; otherwise it holds its id
	/// and attributes, walking the parent chain so base type attributes come first and skipping
	/// derived, inverse and redeclared ones.
	/// </summary>
	protected void writeClass(Object o, bool asRef) {
		if (o == null) return;
		Type type = o.GetType();
		if (type.IsPrimitive || typeof(string).Equals(type) || type.IsEnum) {
			xmlWriteElementString(xml, "ifc", ifcBuiltinXMLNamesByType[type], ifcNS, hlp_Obj2String(o, type));
			return;
		}
		else
		if (o is DefinedTypePrimitive) {
			xmlWriteElementString(xml, "ifc", ((DefinedType)o).getFacadeType().Name, ifcNS, hlp_GetValueProp(o, type));
			return;
		}
		int mappedId;
		if (!xmlIDsByObj.TryGetValue(o, out mappedId)) {
			xmlIDsByObj.Add(o, mappedId = lastID++);
			if (asRef) objToProcess.Enqueue(o);
		}
		xml.WriteStartElement("ifc", ((EntityType)o).getFacadeType().Name, ifcNS);
		if (asRef) xml.WriteAttributeString("xsi", "nil", xsiNS, "true");
		xml.WriteAttributeString(asRef ? "ref" : "id", "i" + mappedId);
		if (!asRef) {
			var since = 0;
			TypeInfo pti = si.typesByFacade[((EntityType)o).getFacadeType()];
			while (pti != null) { tmpList[since] = pti; pti = pti.parent; since++; };
			for (; since > 0; since--) {
				TypeInfo ti = tmpList[since - 1];
				foreach (AttrInfo ai in ti.attrs)
					if (ai.isDerivedBy == null && ai.isInverseFor == null && ai.isRedeclarationOf == null) {
						bool isRedeclaredAsDerived = ai.redeclaredAsDerivedIn(type);
						if (!isRedeclaredAsDerived) {
							Object val = ai.getValue(o);
							writeProp(o, ai, val);
						}
					}
			}
		}
		xml.WriteEndElement();
	}

	/// <summary>
	/// Nulls are omitted. A simple, non-collection value becomes a text element named by edmName,
	/// unless the declared type is an interface, where writeClass wraps it so its concrete type is
	/// recorded. Anything else gets an element holding a reference or, with a cType, the
	/// collection.
	/// </summary>
	protected void writeProp(object o, AttrInfo attrInfo, object val) {
		if (val == null) return;
		var valT = val.GetType();
		var cType = fix_CTypeFull(val);

		if (cType == null && !attrInfo.pi.PropertyType.IsInterface && (valT.IsEnum || valT.IsPrimitive || typeof(string).Equals(valT) || val is DefinedTypePrimitive || valT.IsGenericType && Nullable.GetUnderlyingType(valT) != null)) {
			xmlWriteElementString(xml, "ifc", attrInfo.edmName, ifcNS, hlp_Obj2String(val, valT));
		} else {
			// element
			xml.WriteStartElement("ifc", attrInfo.edmName, ifcNS);
			if (cType == null) { // ifc
				writeClass(val, true);
			} else { // exp
				xml.WriteAttributeString("exp", "cType", expNS, cType);
				writeCollection(val, attrInfo.pi.PropertyType);
			}
			xml.WriteEndElement();
		}
	}

	/// <summary>
	/// Items are written as space-separated text when DTAggr2Aggr returns a different object or the
	/// element type is primitive, enum or a non-string defined primitive, e.g. items 1, 2, 3 give
	/// "1 2 3". Other items become references, and interface-typed collections are wrapped in an
	/// element named by their defined type.
	/// </summary>
	protected void writeCollection(object colObj, Type colT) {
		var valO = DTAggr2Aggr(colObj);
		var valT = valO == colObj ? colT.GetGenericArguments()[0] : null;
		if (colT.IsInterface) xml.WriteStartElement("ifc", ((DefinedType)colObj).getFacadeType().Name, ifcNS);
		bool isKnownCollection = !colT.IsInterface && (valO != colObj ||
			valT.IsPrimitive || valT.IsEnum ||
			typeof(DefinedTypePrimitive).IsAssignableFrom(valT) && !typeof(string).Equals(DefinedType.GetValueType(valT)));
		
		if (isKnownCollection) {
			var tmpSB = new StringBuilder();
			foreach (Object el in valO) tmpSB.Append((tmpSB.Length == 0 ? "" : " ") + hlp_Obj2String(el, el.GetType()));
			xml.WriteValue(tmpSB.ToString());
		} else
			foreach (Object el in valO) writeClass(el, true);
		if (colT.IsInterface) xml.WriteEndElement();
	}

	protected static IDictionary<Type, string> ifcBuiltinXMLNamesByType = new Dictionary<Type, string>() {
		{ typeof(long),      "integer-wrapper" },
		{ typeof(double),    "double-wrapper" },
		{ typeof(string),    "string-wrapper" },
		{ typeof(bool),      "boolean-wrapper" },
		{ typeof(LogicalType), "logical-wrapper" }
	};

	/// <summary>
	/// Lowercases enum names and booleans and writes doubles through culture-independent
	/// XmlConvert, matching what hlp_String2Obj accepts.
	/// </summary>
	private static string hlp_Obj2String(object o, Type t) {
		string s = null;
		if (t.IsEnum)
			s = Enum.GetName(t, o).ToLowerInvariant();
		else if (t.IsGenericType && Nullable.GetUnderlyingType(t) != null)
			s = o.ToString();
		else if (o is DefinedTypePrimitive)
			s = hlp_GetValueProp(o, t);
		else if (o is double?)
			s = XmlConvert.ToString((double)o);
		else if (o is bool?)
			s = o.ToString().ToLowerInvariant();
		else
			s = o.ToString();
		return s;
	}

	private static string hlp_GetValueProp(object o, Type t) {
		return hlp_Obj2String(((DefinedType)o).ValueAsObject, ((DefinedType)o).ValueType);
	}
	/// <summary>
	/// An empty value gets an empty comment so the element is not self-closed; the reader, which
	/// ignores comments, then reads "" instead of a missing value.
	/// </summary>
	private static void xmlWriteElementString(XmlWriter xml, string prefix, string name, string ns, string value) {
		xml.WriteStartElement(prefix, name, ns);
		if ("".Equals(value))
			xml.WriteComment("");
		else
			xml.WriteValue(value);
		xml.WriteEndElement();
	}
}
}
