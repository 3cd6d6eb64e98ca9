// Stand-in for the EDM database engine's .NET library (edmiNET.dll): a model written to and read from an ISO 10303-21
// file, with the project's own STEP writer and tokenizer, in the form that the project's ImportSTEP reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Melvedex.Express.express.model;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.runtime.impl;

namespace Melvedex.edmiNET
{
	internal static class StepFile
	{
		private class Ref
		{
			public long Id;
		}

		private class Raw
		{
			public string Text;
		}

		private class Typed
		{
			public string Name;
			public object Value;
		}

		public static void Write(long model, Stream stream)
		{
			List<long> instances = Database.InstancesOf(model).ToList();
			Dictionary<long, long> numbers = new Dictionary<long, long>();
			foreach (long id in instances)
			{
				numbers.Add(id, numbers.Count + 1);
			}
			Model m = Database.Get<Model>(model);
			StepWriter step = new StepWriter(stream);
			// This stub writes a fixed header with an empty FILE_NAME and a fixed
			// FILE_DESCRIPTION. edmiNET fills the header from the header model passed to
			// WriteStepFile, which this stub never reads.
			step.Write("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((''),'2;1');\nFILE_NAME('','',(''),(''),'','','');\n");
			step.Write("FILE_SCHEMA(('" + (m.Schema == null ? "" : m.Schema.name.ToUpperInvariant()) + "'));\nENDSEC;\nDATA;\n");
			foreach (long id in instances)
			{
				Instance inst = Database.Get<Instance>(id);
				step.WriteId(numbers[id]);
				step.Write("=" + inst.Entity.name.ToUpperInvariant() + "(");
				bool first = true;
				foreach (Attr a in Database.ExplicitAttrs(inst.Entity))
				{
					if (!first)
					{
						step.Write(',');
					}
					first = false;
					Val val;
					inst.Values.TryGetValue(a, out val);
					WriteValue(step, val, a.type, numbers);
				}
				step.Write(");");
				step.WriteNewLine();
			}
			step.Write("ENDSEC;\nEND-ISO-10303-21;\n");
			step.Flush();
		}

		private static void WriteValue(StepWriter step, Val val, ExpType type, Dictionary<long, long> numbers)
		{
			object v = val == null ? null : val.V;
			DefType defType = type.named as DefType;
			Aggr aggr = Database.AggrOf(type);
			if (v == null)
			{
				step.Write('$');
			}
			else if (defType != null && defType.basetype.enu != null)
			{
				step.WriteEnum((string)v, true);
			}
			else if (defType != null && defType.basetype.sel != null && val.Types.Length > 0)
			{
				DefType selected = Database.Get<DefType>(val.Types[0]);
				step.Write(selected.name.ToUpperInvariant() + "(");
				WriteValue(step, new Val(v, null), new ExpType(selected), numbers);
				step.Write(')');
			}
			else if (aggr != null)
			{
				step.Write('(');
				List<Val> items = Database.Get<Aggregate>((long)v).Items;
				for (int i = 0; i < items.Count; i++)
				{
					if (i > 0)
					{
						step.Write(',');
					}
					WriteValue(step, items[i], aggr.type, numbers);
				}
				step.Write(')');
			}
			else if (defType != null && defType.basetype.sel == null)
			{
				WriteValue(step, val, defType.basetype, numbers);
			}
			else if (v is long && numbers.ContainsKey((long)v))
			{
				step.WriteId(numbers[(long)v]);
			}
			else if (type.simple == "BOOLEAN")
			{
				step.WriteBool((long)v != 0);
			}
			else if (type.simple == "LOGICAL")
			{
				step.WriteLogical((long)v == 0 ? LogicalType.FALSE : (long)v == 1 ? LogicalType.TRUE : LogicalType.UNKNOWN);
			}
			else if (v is string)
			{
				step.WriteEncoded((string)v);
			}
			else if (v is double || type.simple == "REAL" || type.simple == "NUMBER")
			{
				step.WriteDouble(Convert.ToDouble(v));
			}
			else
			{
				step.WriteLong((long)v);
			}
		}

		/// <summary>
		/// This stub skips the HEADER section, including FILE_SCHEMA, and takes the schema only
		/// from the argument. Values beyond an entity's explicit attributes are dropped without any
		/// log entry, because the logFile and summaryFile arguments of ReadStepFile are ignored
		/// here.
		/// </summary>
		public static void Read(long model, Schema schema, Stream stream)
		{
			Database.Get<Model>(model).Schema = schema;
			StepReader step = new StepReader(stream);
			List<Tuple<long, string, List<object>>> records = new List<Tuple<long, string, List<object>>>();
			if (step.SkipToFirstEntity())
			{
				do
				{
					long id = step.ReadEntityId();
					string name = step.ReadEntityName();
					List<object> values = new List<object>();
					while (step.PosType != StepReader.StepS.End)
					{
						values.Add(ReadToken(step));
					}
					step.ReadEnd();
					records.Add(Tuple.Create(id, name, values));
				}
				while (step.PosType == StepReader.StepS.EntityId);
			}
			Dictionary<long, long> ids = records.ToDictionary(r => r.Item1, r => Database.CreateInstance(model, (Entity)Database.Find(schema, r.Item2)));
			foreach (var record in records)
			{
				Instance inst = Database.Get<Instance>(ids[record.Item1]);
				List<Attr> attrs = Database.ExplicitAttrs(inst.Entity);
				for (int i = 0; i < attrs.Count && i < record.Item3.Count; i++)
				{
					Val val = ToVal(record.Item3[i], attrs[i].type, schema, ids, inst.Model, ids[record.Item1], attrs[i]);
					if (val.V != null)
					{
						inst.Values[attrs[i]] = val;
					}
				}
			}
		}

		private static object ReadToken(StepReader step)
		{
			switch (step.PosType)
			{
				case StepReader.StepS.DefinedStart:
					Typed typed = new Typed { Name = step.ReadDefined() };
					typed.Value = ReadToken(step);
					step.ReadEnd();
					return typed;
				case StepReader.StepS.CollectionStart:
					step.ReadCollection();
					List<object> items = new List<object>();
					while (step.PosType != StepReader.StepS.End)
					{
						items.Add(ReadToken(step));
					}
					step.ReadEnd();
					return items;
				case StepReader.StepS.NullValue:
					return step.ReadNullValue();
				case StepReader.StepS.EntityRefValue:
					return new Ref { Id = step.ReadEntityRefValue() };
				case StepReader.StepS.StringValue:
					return step.ReadStringValue();
				case StepReader.StepS.Value:
					return new Raw { Text = step.ReadValue() };
				default:
					throw new Exception("Unexpected " + step.PosType);
			}
		}

		/// <summary>A token as the engine stores it for a value of this type; aggregates are made in the model.</summary>
		private static Val ToVal(object token, ExpType type, Schema schema, Dictionary<long, long> ids, long model, long owner, Attr attr)
		{
			DefType defType = type.named as DefType;
			Aggr aggr = Database.AggrOf(type);
			if (token == null || (token is Raw && ((Raw)token).Text == "*"))
			{
				return new Val(null, null);
			}
			if (token is Ref)
			{
				return new Val(ids[((Ref)token).Id], null);
			}
			if (token is Typed)
			{
				DefType selected = (DefType)Database.Find(schema, ((Typed)token).Name);
				return new Val(ToVal(((Typed)token).Value, new ExpType(selected), schema, ids, model, owner, attr).V, new[] { Database.IdOf(selected) });
			}
			if (aggr != null)
			{
				long id = Database.CreateAggregate(model, owner, attr, aggr);
				Aggregate a = Database.Get<Aggregate>(id);
				a.Items.Clear();
				foreach (object item in (List<object>)token)
				{
					a.Items.Add(ToVal(item, aggr.type, schema, ids, model, id, attr));
				}
				return new Val(id, null);
			}
			if (defType != null)
			{
				return defType.basetype.enu != null
					? new Val(defType.basetype.enu.items.First(e => e.Equals(((Raw)token).Text.Trim('.'), StringComparison.OrdinalIgnoreCase)), null)
					: ToVal(token, defType.basetype, schema, ids, model, owner, attr);
			}
			return new Val(token is Raw ? Simple(((Raw)token).Text, type.simple) : token, null);
		}

		/// <summary>Booleans are kept as 0 and 2, logicals as 0 (false), 1 (true) and 2 (unknown), as localedm writes them.</summary>
		internal static object Simple(string text, string simple)
		{
			if (simple == "STRING" || simple == "BINARY")
			{
				return text;
			}
			switch (text.ToUpperInvariant())
			{
				case ".T.":
				case "TRUE":
					return simple == "BOOLEAN" ? 2L : 1L;
				case ".F.":
				case "FALSE":
					return 0L;
				case ".U.":
				case "UNKNOWN":
					return 2L;
			}
			if (simple == "REAL" || simple == "NUMBER" || text.IndexOfAny(new[] { '.', 'E', 'e' }) != -1)
			{
				return double.Parse(text, CultureInfo.InvariantCulture);
			}
			return long.Parse(text, CultureInfo.InvariantCulture);
		}
	}
}
