/*
 * Reads model entities from XML and returns how many records readClass yields under the uos
 * element before it first returns null. deserialize turns off indexes, makes inverses lazy and
 * clears the create hook, then calls readClass for each record. readClass reads an entity's
 * children through readProp, which hands collection content to readCollection. foundByID maps id
 * and ref values to entities, so whichever of the two appears first creates and registers the
 * entity.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Melvedex.Express.runtime.io;
using System.Collections;
using System.IO;
using Melvedex.Express.runtime.basetypes;
using System.Text;

namespace Melvedex.Express.runtime.impl {
public class IsoP28XmlDeserializer : CommonImportExport {
	protected const string expNS = "urn:oid:1.0.10303.28.2.1.1";

	protected IDictionary<string, object> foundByID;
	protected XmlReader xml;
	private string valS;
	protected CommonImportExport.CreateElementDelegate _create;

	public IsoP28XmlDeserializer(ModelType model, bool allowsConcurrency, CommonImportExport.CreateElementDelegate _create = null): base(model, allowsConcurrency) {
		this._create = _create;
	}

	public int deserialize(XmlReader xmlReader) {
		object originalLazyInverses = model.getOption("LazyInverses");
		object originalOnEntityCreate = model.getOption("OnEntityCreate");
		object originalAllowIndexes = model.getOption("AllowIndexes");
		try {
			model.setOption("AllowIndexes", false);
			model.setOption("LazyInverses", true);
			model.setOption("OnEntityCreate", null);
			this.xml = xmlReader;
			// Whitespace and comments must be skipped, or readText would take indentation between
			// elements as text content; a reader that already skips both is used directly.
			if (!(xmlReader.Settings.IgnoreComments && xmlReader.Settings.IgnoreWhitespace)) {
				var settings = new XmlReaderSettings();
				settings.IgnoreComments = settings.IgnoreWhitespace = true; // ignore whitespace at document level
				xml = XmlReader.Create(xmlReader, settings);
			}
			// Returns -1 when no uos element is found in the namespace or nothing follows its
			// start tag.
			if (!xml.ReadToFollowing("uos", expNS) || !xml.Read()) return -1;
			foundByID = new Dictionary<string, object>();
			int recordCount = 0;
			while (readClass() != null) recordCount++;
			return recordCount;
		} finally {
			model.setOption("AllowIndexes", originalAllowIndexes);
			if (!true.Equals(originalLazyInverses)) model.setOption("LazyInverses", originalLazyInverses);
			model.setOption("OnEntityCreate", originalOnEntityCreate);
		}
	}

	/// <summary>
	/// On a non-element node or a name found in neither type table, returns null without moving the
	/// reader, which ends the loops in deserialize and readCollection. Otherwise the reader ends
	/// past this element.
	/// </summary>
	protected object readClass(object parentEntityOrAggr = null, object indexOrProperty = null) {
		if (xml.NodeType != XmlNodeType.Element) return null;
		Type type = null;
		TypeInfo ti = null;
		if (si.typesByEdmName.TryGetValue(fix_Wrappers(si.typesByEdmName, xml.LocalName), out ti))
			type = ti.facade;
		else if (!ifcBuiltinTypesByXMLName.TryGetValue(fix_Wrappers(ifcBuiltinTypesByXMLName, xml.LocalName), out type))
			return null;

		object o = null;
		string id = xml.GetAttribute("id");
		if (id != null)
			foundByID.TryGetValue(id, out o);
		else if ((id = xml.GetAttribute("ref")) != null)
			foundByID.TryGetValue(id, out o);
		if (o == null && typeof(EntityType).IsAssignableFrom(type)) {
			o = model.create(type);
			if (id != null) foundByID.Add(id, o);
		}

		if (!xml.IsEmptyElement && xml.Read()) {
			// Text content makes a simple value, so o is replaced by the parsed value; an entity
			// reads each child element as a property of o.
			if (!typeof(EntityType).IsAssignableFrom(type) && (valS = readText()) != null)
				o = hlp_String2Obj(valS, type);
			else
				while (readProp(o, ti)) ;
			xml.ReadEndElement();
		}
		else
			xml.Read();
		return o;
	}

	/// <summary>
	/// Maps the element name to an attribute of o through ti, then stores either text parsed to the
	/// property type or a nested element read by readClass; with a cType the content goes to
	/// readCollection. Returns false only at a non-element node, which ends readClass's loop at the
	/// parent's end tag.
	/// </summary>
	protected bool readProp(object o, TypeInfo ti) {
		if (xml.NodeType != XmlNodeType.Element) return false;
		var ai = ti.getAttrByNameDeepMostChild(xml.LocalName);
		var cType = fix_CType(xml.GetAttribute("cType", expNS), ai.pi.PropertyType);
		var itemType = xml.GetAttribute("itemType", expNS);// Type is known from declaration
		var arrSize = xml.GetAttribute("arraySize", expNS);// We look for item count instead

		if (!xml.IsEmptyElement && xml.Read()) {
			if (cType != null)
				readCollection(ai.pi.PropertyType, o, ai.pi);
			else {
				var val = (valS = readText()) != null ? hlp_String2Obj(valS, ai.pi.PropertyType) : fix_DefTypes(readClass(), ai.pi.PropertyType);
				// A write whose inner exception is NoWriteException is logged to the console and
				// skipped so loading continues; other failures propagate.
				try {
					ai.setValue(o, val);
				} catch (Exception e) {
					if (e.InnerException is NoWriteException)
						Console.WriteLine("Derived or redecl write fail: " + ai.pi.DeclaringType.Name + "." + ai.pi.Name + " = " + val);
					else
						throw e;
				}
			}
			xml.ReadEndElement();
		} else
			xml.Read();
		return true;
	}

	/// <summary>
	/// Creates the collection with a parameterless constructor when there is no parent, otherwise
	/// through hlp_CreateViaParent with _create. Items go into the aggregate DTAggr2Aggr returns,
	/// typed by the first generic argument of its facade type, and element content is read item by
	/// item until readClass returns null.
	/// </summary>
	protected object readCollection(Type colT, object parentEntityOrAggr, object indexOrProperty) {
		object colObj = parentEntityOrAggr == null
			? colT.GetConstructor(new Type[0]).Invoke(new object[0])
			: hlp_CreateViaParent(model, colT, parentEntityOrAggr, indexOrProperty, _create);
		object valO = DTAggr2Aggr(colObj);
		Type valT = ((Melvedex.Express.runtime.basetypes.Aggregate)valO).getFacadeType().GetGenericArguments()[0];
		// Space-separated text gives primitive items; each non-empty token is appended at index
		// -1, or for an array set at the next position counted from 0, so runs of spaces add no
		// items.
		bool isArray = ((Melvedex.Express.runtime.basetypes.Aggregate)valO).getAggregateKind() == AggregateKind.Array;
		int next = 0;
		if ((valS = readText()) != null) {
			string[] splitA = valS.Split(new char[] { ' ' });
			foreach (string elS in splitA)
				if (elS.Length > 0) ((Melvedex.Express.runtime.basetypes.Aggregate)valO).setByIndex(isArray ? next++ : -1, hlp_String2Obj(elS, valT));
		} else {
			object elO = null;
			while ((elO = fix_DefTypes(readClass(), valT)) != null) ((Melvedex.Express.runtime.basetypes.Aggregate)valO).setByIndex(isArray ? next++ : -1, elO);
		}
		return colObj;
	}

	/// <summary>
	/// Returns "" at an end tag, so an element with an end tag but no content reads as empty text.
	/// Returns null when an element comes next, and otherwise the joined adjacent text nodes,
	/// leaving the reader on the node after them.
	/// </summary>
	protected string readText() {
		if (xml.NodeType == XmlNodeType.EndElement) return "";
		if (xml.NodeType != XmlNodeType.Text) return null;
		var sb = new StringBuilder(xml.Value);
		while (xml.Read() && xml.NodeType == XmlNodeType.Text) sb.Append(xml.Value);
		return sb.ToString();
	}

	/// <summary>
	/// Converts text to t. Enums parse ignoring case, and Nullable types wrap the parsed underlying
	/// value or give null for "". Types assignable to double? use culture-independent XmlConvert,
	/// and other non-string value types call their static Parse. Reference types other than string
	/// are built from their value type by a one-argument constructor.
	/// </summary>
	private static object hlp_String2Obj(string s, Type t) {
		object o = s;
		if (t.IsEnum)
			o = Enum.Parse(t, s, true);
		else if (t.IsGenericType && Nullable.GetUnderlyingType(t) != null) {
			var ci = t.GetConstructor(new Type[] { Nullable.GetUnderlyingType(t) });
			o = !"".Equals(s) ? ci.Invoke(new object[] { hlp_String2Obj(s, Nullable.GetUnderlyingType(t)) }) : null;
		}
		else if (t.IsValueType) {
			if (s != null && typeof(double?).IsAssignableFrom(t))
				o = "".Equals(s) ? null : (object)XmlConvert.ToDouble(s);
			else if (!typeof(string).IsAssignableFrom(t))
				o = "".Equals(s) ? null : t.InvokeMember("Parse", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { s });
		}
		else if (!typeof(string).Equals(t)) {
			Type valType = Melvedex.Express.runtime.basetypes.DefinedType.GetValueType(t);
			ConstructorInfo ci = t.GetConstructor(new Type[] { valType });
			o = ci.Invoke(new object[] { hlp_String2Obj(s, valType) });
		}
		return o;
	}

	/// <summary>
	/// Drops a trailing -wrapper only when the full name is not a key, e.g. "foo-wrapper" becomes
	/// "foo" unless that exact key exists, so the builtin wrapper names stay whole.
	/// </summary>
	private static string fix_Wrappers<T>(IDictionary<string, T> types, string name) {
		return name.EndsWith("-wrapper") && !types.ContainsKey(name) ? name.Substring(0, name.Length - "-wrapper".Length) : name;
	}

	/// <summary>
	/// Inverse of the serializer's ifcBuiltinXMLNamesByType; keep both maps in step.
	/// </summary>
	protected static IDictionary<string, Type> ifcBuiltinTypesByXMLName = new Dictionary<string, Type>() {
		{"integer-wrapper", typeof(long)},
		{"double-wrapper", typeof(double)},
		{"string-wrapper", typeof(string)},
		{"boolean-wrapper", typeof(bool)},
		{"logical-wrapper", typeof(Melvedex.Express.runtime.basetypes.LogicalType)}
	};
}
}
