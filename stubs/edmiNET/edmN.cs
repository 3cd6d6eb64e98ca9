// Stand-in for the EDM database engine's .NET library (edmiNET.dll): the static calls that the project's EdmImpl binds,
// over the in-memory database of Database.cs.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Melvedex.Express.express.model;

namespace Melvedex.edmiNET
{
	public class edmiTypes
	{
		public enum SdaiAccessMode
		{
			sdaiRO = 0,
			sdaiRW = 1
		}
	}

	public static class edmN
	{
		/// <summary>
		/// The mode argument is ignored in this stub, which only checks that the id names a model
		/// or a repository. edmiNET changes the access mode of the model.
		/// </summary>
		public static void ChangeOpenMode(long id, edmiTypes.SdaiAccessMode mode)
		{
			if (!(Database.Objects[id] is Model || Database.Objects[id] is Repository))
			{
				throw new Exception("Not a model or repository: " + id);
			}
		}

		public static long GetModel(string repository, string model)
		{
			return Database.GetModel(repository, model);
		}

		public static long GetSchema(string schema)
		{
			return Database.IdOf(Database.GetSchema(schema));
		}

		public static long GetEntityInSchema(string schema, string entity)
		{
			return Database.IdOf((Entity)Database.Find(Database.GetSchema(schema), entity));
		}

		public static long GetDefinedType(string schema, string type)
		{
			return Database.IdOf((DefType)Database.Find(Database.GetSchema(schema), type));
		}

		public static long GetAttrDefinition(long entity, string attribute)
		{
			return Database.IdOf(Database.FindAttr(Database.Get<Entity>(entity), attribute));
		}

		public static long CreateInstance(long model, long entity)
		{
			return Database.CreateInstance(model, Database.Get<Entity>(entity));
		}

		public static long GetInstanceModel(long id)
		{
			object o = Database.Objects[id];
			return o is Instance ? ((Instance)o).Model : Database.Get<Aggregate>(id).Model;
		}

		public static long GetInstanceType(long instance)
		{
			return Database.IdOf(Database.Get<Instance>(instance).Entity);
		}

		public static void UnsetAttr(long instance, long attribute)
		{
			Database.Get<Instance>(instance).Values.Remove(Database.Get<Attr>(attribute));
		}

		public static void DeleteInstanceAndReferences(long instance)
		{
			Database.DeleteInstance(instance);
		}

		public static void DeleteModelContents(long model)
		{
			Database.DeleteContents(model);
		}

		public static long CreateAggr(long instance, long attribute)
		{
			Attr attr = Database.Get<Attr>(attribute);
			return PutNewAggr(instance, attr, Database.AggrOf(attr.type));
		}

		public static long CreateTypedAggr(long instance, long attribute, long[] typeList)
		{
			return PutNewAggr(instance, Database.Get<Attr>(attribute), Database.AggrOf(Database.Get<DefType>(typeList[0]).basetype), typeList);
		}

		private static long PutNewAggr(long instance, Attr attr, Aggr type, long[] typeList = null)
		{
			Instance inst = Database.Get<Instance>(instance);
			long aggr = Database.CreateAggregate(inst.Model, instance, attr, type);
			inst.Values[attr] = new Val(aggr, typeList);
			return aggr;
		}

		public static long CreateNestedAggr(long aggregate)
		{
			return CreateNestedAggrByIndex(aggregate, -1);
		}

		public static long CreateNestedAggrByIndex(long aggregate, long index)
		{
			Aggregate parent = Database.Get<Aggregate>(aggregate);
			return PutNested(parent, aggregate, index, Database.AggrOf(parent.Type.type), null);
		}

		public static long CreateNestedTypedAggr(long aggregate, long[] typeList, long index)
		{
			return PutNested(Database.Get<Aggregate>(aggregate), aggregate, index, Database.AggrOf(Database.Get<DefType>(typeList[0]).basetype), typeList);
		}

		private static long PutNested(Aggregate parent, long parentId, long index, Aggr type, long[] typeList)
		{
			long aggr = Database.CreateAggregate(parent.Model, parentId, parent.Attr, type);
			Database.PutAggr(parent, index, new Val(aggr, typeList));
			return aggr;
		}

		public static long SizeOf(long aggregate)
		{
			return Database.Get<Aggregate>(aggregate).Items.Count;
		}

		public static long GetLowerBound(long aggregate)
		{
			return long.Parse(Database.Get<Aggregate>(aggregate).Type.low);
		}

		public static long[] GetAggrInstances(long aggregate, long maxNumberOfHits)
		{
			var items = Database.Get<Aggregate>(aggregate).Items.Where(v => v.V is long).Select(v => (long)v.V);
			return (maxNumberOfHits > 0 ? items.Take((int)maxNumberOfHits) : items).ToArray();
		}

		public static void Remove(long aggregate, long index)
		{
			Database.Get<Aggregate>(aggregate).Items.RemoveAt((int)index);
		}

		public static void UnsetAggrByIndex(long aggregate, long index)
		{
			Database.Get<Aggregate>(aggregate).Items[(int)index] = new Val(null, null);
		}

		public static void StartModelsWriteTransaction(long[] models)
		{
			Database.StartTransaction(models);
		}

		public static void CommitAllTransactions()
		{
			Database.EndTransaction(false);
		}

		public static void AbortAllTransactions()
		{
			Database.EndTransaction(true);
		}

		/// <summary>
		/// This stub ignores the diagnostic file, the options, the rule schema and the user output
		/// file, so no report is written. Unlike edmiNET, it only returns the result of
		/// Database.Validate over all instances of the model.
		/// </summary>
		public static long ValidateModel(long model, string diagnosticFile, long options, long ruleSchema, string userOutputFile)
		{
			return Database.Validate(Database.InstancesOf(model));
		}

		public static long ValidateInstance(long instance, string diagnosticFile, long options, long ruleSchema, string userOutputFile)
		{
			return Database.Validate(new[] { instance });
		}

		/// <summary>Options 0x20000000: the file is gzip compressed.</summary>
		public static void WriteStepFile(string repository, string headerModel, string model, string file, string diagnosticFile, string shortNamesFile, long options, long realPrecision, ref long warnings, ref long errors)
		{
			using (Stream s = Open(file, true, (options & 0x20000000) != 0))
			{
				StepFile.Write(Database.GetModel(repository, model), s);
			}
			warnings = errors = 0;
		}

		/// <summary>
		/// This stub ignores logFile, summaryFile, headerModel, shortNamesFile, cacheSize and every
		/// option bit except gzip, so nothing is logged.
		/// </summary>
		public static void ReadStepFile(string file, string logFile, string summaryFile, string repository, string headerModel, string model, string schema, string shortNamesFile, long cacheSize, long options)
		{
			using (Stream s = Open(file, false, (options & 0x20000000) != 0))
			{
				StepFile.Read(Database.GetModel(repository, model), Database.GetSchema(schema), s);
			}
		}

		/// <summary>Options 0x00040000: the file is gzip compressed.</summary>
		public static void WriteXMLFile(string repository, string model, string headerRepository, string headerModel, string configuration, string file, string diagnosticFile, ulong options, ref long warnings, ref long errors)
		{
			using (Stream s = Open(file, true, (options & 0x00040000) != 0))
			{
				XmlFile.Write(Database.GetModel(repository, model), s);
			}
			warnings = errors = 0;
		}

		/// <summary>
		/// As with the STEP calls, this stub ignores the diagnostic file, the header repository and
		/// model, and all option bits but gzip. It sets warnings and errors to zero.
		/// </summary>
		public static void ReadXMLFile(string file, string diagnosticFile, string repository, string model, string headerRepository, string headerModel, string schema, ulong options, ref long warnings, ref long errors)
		{
			using (Stream s = Open(file, false, (options & 0x00040000) != 0))
			{
				XmlFile.Read(Database.GetModel(repository, model), Database.GetSchema(schema), s);
			}
			warnings = errors = 0;
		}

		private static Stream Open(string file, bool write, bool gzip)
		{
			Stream s = write ? File.Create(file) : File.OpenRead(file);
			return gzip ? new GZipStream(s, write ? CompressionMode.Compress : CompressionMode.Decompress) : s;
		}
	}

	public static class edmi
	{
		public static long edmiGetHashedAttrInstance(long model, long attribute, string stringValue, long integerValue, ref long instance)
		{
			Attr attr = Database.Get<Attr>(attribute);
			object value = stringValue ?? (object)integerValue;
			instance = Database.InstancesOf(model).FirstOrDefault(id =>
			{
				Val val;
				return Database.Get<Instance>(id).Values.TryGetValue(attr, out val) && Equals(val.V, value);
			});
			return 0;
		}

		public static long edmiGetAggrOwner(long aggregate, ref long owner, ref long attribute)
		{
			Aggregate aggr = Database.Get<Aggregate>(aggregate);
			owner = aggr.Owner;
			attribute = Database.IdOf(aggr.Attr);
			return 0;
		}
	}

	public static class EnumDelegateWorkaround
	{
		public static void PutAttr(long instance, long attribute, object value, long[] typeList)
		{
			Database.Get<Instance>(instance).Values[Database.Get<Attr>(attribute)] = new Val(value, typeList);
		}

		public static object _GetAttrWithNull(long instance, long attribute, ref long[] typeList)
		{
			Attr attr = Database.Get<Attr>(attribute);
			if (attr.isInverseFor != null)
			{
				typeList = new long[0];
				return Database.Inverse(instance, attr);
			}
			Val val;
			Database.Get<Instance>(instance).Values.TryGetValue(attr, out val);
			typeList = val == null ? new long[0] : val.Types;
			return val == null ? null : val.V;
		}

		/// <summary>Named attributes of the database's own objects: models, their contents and repositories.</summary>
		public static object _GetAttr(long id, string attribute, ref long[] typeList)
		{
			object o = Database.Objects[id];
			typeList = new long[0];
			if (o is Repository && attribute == "Name")
			{
				return ((Repository)o).Name;
			}
			if (o is Model)
			{
				Model m = (Model)o;
				switch (attribute)
				{
					case "Name": return m.Name;
					case "Rep": return m.Rep;
					case "Contents": return Database.Add(new Contents { Model = id });
				}
			}
			if (o is Contents && attribute == "Instances")
			{
				long model = ((Contents)o).Model;
				long all = Database.Add(new Aggregate { Model = model, Type = new Aggr("SET", null, "0", "?", false, true) });
				Database.Get<Aggregate>(all).Items.AddRange(Database.InstancesOf(model).Select(i => new Val(i, null)));
				return all;
			}
			throw new Exception("No attribute " + attribute + " of " + id);
		}

		public static void edmiPutAggrByIndex(long aggregate, long index, object value, long[] typeList)
		{
			Database.PutAggr(Database.Get<Aggregate>(aggregate), index, new Val(value, typeList));
		}

		public static object _GetAggrElementWithNull(long aggregate, long index, ref long[] typeList)
		{
			Val val = Database.Get<Aggregate>(aggregate).Items[(int)index];
			typeList = val.Types;
			return val.V;
		}

		/// <summary>The instances of an entity; options 32768 adds those of its subtypes. Conditions are not kept.</summary>
		public static long[] _SelectInstances(long model, string entity, string condition, long maxNumberOfHits, int options)
		{
			if (!string.IsNullOrEmpty(condition))
			{
				throw new NotSupportedException("Select conditions: " + condition);
			}
			Schema schema = Database.Get<Model>(model).Schema;
			if (schema == null)
			{
				return new long[0];
			}
			Entity e = (Entity)Database.Find(schema, entity);
			var found = Database.InstancesOf(model).Where(id =>
			{
				Entity t = Database.Get<Instance>(id).Entity;
				return t == e || ((options & 32768) != 0 && Database.IsSubtypeOf(t, e));
			});
			return (maxNumberOfHits > 0 ? found.Take((int)maxNumberOfHits) : found).ToArray();
		}
	}
}
