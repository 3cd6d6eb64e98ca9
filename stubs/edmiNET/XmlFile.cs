// Stand-in for the EDM database engine's .NET library (edmiNET.dll): a model written to and read from an ISO 10303-28
// file in the form that the project's ExportXML writes and its ImportXML reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Melvedex.Express.express.model;

namespace Melvedex.edmiNET
{
	internal static class XmlFile
	{
		private const string ExpNS = "urn:oid:1.0.10303.28.2.1.1";
		private const string XsiNS = "http://www.w3.org/2001/XMLSchema-instance";
		/// <summary>
		/// This stub writes every entity and attribute in this one fixed ifcXML namespace, whatever
		/// the model's schema. The configuration argument of WriteXMLFile is never read, whereas
		/// edmiNET uses it to shape the output.
		/// </summary>
		private const string IfcNS = "http://www.iai-international.org/ifcXML2/RC2/IFC2X2_FINAL";

		/// <summary>The type a value is written by: through defined types down to an enumeration, select, aggregate, simple type or entity.</summary>
		private static ExpType Base(ExpType t)
		{
			while (t.named is DefType)
			{
				t = ((DefType)t.named).basetype;
			}
			return t;
		}

		public static void Write(long model, Stream stream)
		{
			List<long> instances = Database.InstancesOf(model).ToList();
			Dictionary<long, string> names = instances.Select((id, i) => new { id, i }).ToDictionary(x => x.id, x => "i" + (x.i + 1));
			Model m = Database.Get<Model>(model);
			using (XmlWriter xml = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
			{
				xml.WriteStartElement("doc", "iso_10303_28", ExpNS);
				xml.WriteAttributeString("version", "2.0");
				xml.WriteAttributeString("xmlns", "xsi", "http://www.w3.org/2000/xmlns/", XsiNS);
				xml.WriteStartElement("doc", "express", ExpNS);
				xml.WriteAttributeString("id", "exp_1");
				xml.WriteAttributeString("schema_name", m.Schema == null ? "" : m.Schema.name);
				xml.WriteEndElement();
				xml.WriteStartElement("exp", "uos", ExpNS);
				xml.WriteAttributeString("id", "uos_1");
				xml.WriteAttributeString("xmlns", "ifc", "http://www.w3.org/2000/xmlns/", IfcNS);
				foreach (long id in instances)
				{
					Instance inst = Database.Get<Instance>(id);
					xml.WriteStartElement("ifc", inst.Entity.name, IfcNS);
					xml.WriteAttributeString("id", names[id]);
					foreach (Attr a in Database.ExplicitAttrs(inst.Entity).Where(a => inst.Values.ContainsKey(a)))
					{
						WriteAttr(xml, a, inst.Values[a], names);
					}
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
				xml.WriteEndElement();
			}
		}

		private static void WriteAttr(XmlWriter xml, Attr a, Val val, Dictionary<long, string> names)
		{
			ExpType type = Base(a.type);
			xml.WriteStartElement("ifc", a.name, IfcNS);
			if (type.aggr != null)
			{
				xml.WriteAttributeString("exp", "cType", ExpNS, type.aggr.kind.ToLowerInvariant());
				List<Val> items = Database.Get<Aggregate>((long)val.V).Items;
				ExpType element = Base(type.aggr.type);
				if (element.aggr != null)
				{
					// This stub throws on an aggregate of aggregates. ISO 10303-28 output from
					// edmiNET can carry nested aggregates.
					throw new NotSupportedException("Nested aggregates in XML: " + a.name);
				}
				if (element.named is Entity || element.simple == "STRING" || (element is ExpTypeDef && ((ExpTypeDef)element).sel != null))
				{
					foreach (Val item in items.Where(i => i.V != null))
					{
						WriteItem(xml, item, type.aggr.type, names);
					}
				}
				else
				{
					xml.WriteString(string.Join(" ", items.Where(i => i.V != null).Select(i => Text(i.V, element))));
				}
			}
			else if (type.named is Entity || val.Types.Length > 0 || (type is ExpTypeDef && ((ExpTypeDef)type).sel != null))
			{
				WriteItem(xml, val, a.type, names);
			}
			else
			{
				xml.WriteString(Text(val.V, type));
			}
			xml.WriteEndElement();
		}

		private static void WriteItem(XmlWriter xml, Val val, ExpType type, Dictionary<long, string> names)
		{
			if (val.Types.Length > 0)
			{
				DefType selected = Database.Get<DefType>(val.Types[0]);
				xml.WriteElementString("ifc", selected.name, IfcNS, Text(val.V, Base(selected.basetype)));
			}
			else if (val.V is long && names.ContainsKey((long)val.V))
			{
				xml.WriteStartElement("ifc", Database.Get<Instance>((long)val.V).Entity.name, IfcNS);
				xml.WriteAttributeString("xsi", "nil", XsiNS, "true");
				xml.WriteAttributeString("ref", names[(long)val.V]);
				xml.WriteEndElement();
			}
			else
			{
				xml.WriteElementString("ifc", "string-wrapper", IfcNS, Text(val.V, Base(type)));
			}
		}

		private static string Text(object v, ExpType type)
		{
			if (type is ExpTypeDef && ((ExpTypeDef)type).enu != null)
			{
				return ((string)v).ToLowerInvariant();
			}
			if (type.simple == "BOOLEAN")
			{
				return (long)v != 0 ? "true" : "false";
			}
			if (type.simple == "LOGICAL")
			{
				return (long)v == 0 ? "false" : (long)v == 1 ? "true" : "unknown";
			}
			return v is double ? XmlConvert.ToString((double)v) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
		}

		public static void Read(long model, Schema schema, Stream stream)
		{
			Database.Get<Model>(model).Schema = schema;
			XmlDocument doc = new XmlDocument();
			doc.Load(stream);
			XmlElement uos = (XmlElement)doc.GetElementsByTagName("uos", ExpNS)[0];
			List<XmlElement> records = uos.ChildNodes.OfType<XmlElement>().ToList();
			Dictionary<string, long> ids = records.ToDictionary(r => r.GetAttribute("id"), r => Database.CreateInstance(model, (Entity)Database.Find(schema, r.LocalName)));
			foreach (XmlElement record in records)
			{
				long id = ids[record.GetAttribute("id")];
				Instance inst = Database.Get<Instance>(id);
				foreach (XmlElement e in record.ChildNodes.OfType<XmlElement>())
				{
					Attr a = Database.FindAttr(inst.Entity, e.LocalName);
					ExpType type = Base(a.type);
					if (type.aggr != null)
					{
						long aggr = Database.CreateAggregate(model, id, a, type.aggr);
						Aggregate items = Database.Get<Aggregate>(aggr);
						items.Items.Clear();
						List<XmlElement> children = e.ChildNodes.OfType<XmlElement>().ToList();
						items.Items.AddRange(children.Count > 0
							? children.Select(c => ReadItem(c, type.aggr.type, schema, ids))
							: e.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(t => new Val(Value(t, Base(type.aggr.type)), null)));
						inst.Values[a] = new Val(aggr, null);
					}
					else
					{
						XmlElement child = e.ChildNodes.OfType<XmlElement>().FirstOrDefault();
						inst.Values[a] = child != null ? ReadItem(child, a.type, schema, ids) : new Val(Value(e.InnerText, type), null);
					}
				}
			}
		}

		private static Val ReadItem(XmlElement e, ExpType type, Schema schema, Dictionary<string, long> ids)
		{
			if (e.HasAttribute("ref"))
			{
				return new Val(ids[e.GetAttribute("ref")], null);
			}
			DefType selected = schema.namedItems.Values.OfType<DefType>().FirstOrDefault(d => d.name == e.LocalName);
			ExpType b = Base(type);
			if (selected != null && b is ExpTypeDef && ((ExpTypeDef)b).sel != null)
			{
				return new Val(Value(e.InnerText, Base(selected.basetype)), new[] { Database.IdOf(selected) });
			}
			return new Val(Value(e.InnerText, b), null);
		}

		private static object Value(string text, ExpType type)
		{
			if (type is ExpTypeDef && ((ExpTypeDef)type).enu != null)
			{
				return ((ExpTypeDef)type).enu.items.First(i => i.Equals(text, StringComparison.OrdinalIgnoreCase));
			}
			return StepFile.Simple(text, type.simple);
		}
	}
}
