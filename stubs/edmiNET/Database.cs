// Stand-in for the EDM database engine's .NET library (edmiNET.dll): the engine is a database server that cannot be had
// here. This keeps one in-memory database per process with only what the project's localedm code calls; schemas are
// read from EXPRESS-XML files found in the folders of the setting EDMINET_SCHEMAS (default: the current directory).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melvedex.Express.express.model;

namespace Melvedex.edmiNET
{
	/// <summary>A value as the engine stores it, with the defined types that tell what a SELECT value is.</summary>
	internal class Val
	{
		public object V;
		public long[] Types;

		public Val(object v, long[] types)
		{
			V = v;
			Types = types ?? new long[0];
		}
	}

	internal class Repository
	{
		public string Name;
	}

	internal class Model
	{
		public string Name;
		public long Rep;
		public Schema Schema;
	}

	internal class Contents
	{
		public long Model;
	}

	internal class Instance
	{
		public long Model;
		public Entity Entity;
		public Dictionary<Attr, Val> Values = new Dictionary<Attr, Val>();

		public Instance Clone()
		{
			return new Instance { Model = Model, Entity = Entity, Values = new Dictionary<Attr, Val>(Values) };
		}
	}

	internal class Aggregate
	{
		public long Model;
		public long Owner;
		public Attr Attr;
		public Aggr Type;
		public List<Val> Items = new List<Val>();

		public Aggregate Clone()
		{
			return new Aggregate { Model = Model, Owner = Owner, Attr = Attr, Type = Type, Items = new List<Val>(Items) };
		}
	}

	/// <summary>The one database of the process: every object by its id.</summary>
	internal static class Database
	{
		public static readonly Dictionary<long, object> Objects = new Dictionary<long, object>();
		private static readonly Dictionary<object, long> ids = new Dictionary<object, long>();
		private static readonly Dictionary<string, Schema> schemas = new Dictionary<string, Schema>(StringComparer.OrdinalIgnoreCase);
		private static Dictionary<long, object> snapshot;
		private static HashSet<long> snapshotModels;

		/// <summary>Ids lie above the int range and below 2^56, as the callers need.</summary>
		private static long lastId = (long)int.MaxValue + 1;

		public static long Add(object o)
		{
			long id = ++lastId;
			Objects.Add(id, o);
			ids.Add(o, id);
			return id;
		}

		public static long IdOf(object o)
		{
			long id;
			return ids.TryGetValue(o, out id) ? id : Add(o);
		}

		public static T Get<T>(long id) where T : class
		{
			object o;
			if (!Objects.TryGetValue(id, out o) || !(o is T))
			{
				throw new Exception("No " + typeof(T).Name + " with id " + id);
			}
			return (T)o;
		}

		public static void Remove(long id)
		{
			ids.Remove(Objects[id]);
			Objects.Remove(id);
		}

		public static Schema GetSchema(string name)
		{
			Schema schema;
			if (schemas.TryGetValue(name, out schema))
			{
				return schema;
			}
			if (name.Equals("SDAI_DICTIONARY_MODEL", StringComparison.OrdinalIgnoreCase))
			{
				schema = new Schema { name = name };
				schema.Postprocess();
			}
			else
			{
				string folders = Environment.GetEnvironmentVariable("EDMINET_SCHEMAS") ?? ".";
				string file = folders.Split(Path.PathSeparator).Where(Directory.Exists)
					.SelectMany(d => Directory.GetFiles(d, "*.xml"))
					.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
				if (file == null)
				{
					throw new Exception("Schema not found: " + name);
				}
				schema = new Melvedex.Express.express.expxml.SchemaReader(file).GetSchema();
			}
			schemas.Add(name, schema);
			return schema;
		}

		public static NamedItem Find(Schema schema, string name)
		{
			NamedItem item = schema.namedItems.Values.FirstOrDefault(n => n.name.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (item == null)
			{
				throw new Exception("No " + name + " in schema " + schema.name);
			}
			return item;
		}

		public static bool IsSubtypeOf(Entity e, Entity super)
		{
			return e == super || e.supertypes.Any(s => IsSubtypeOf(s, super));
		}

		/// <summary>The attributes of an entity, its supertypes' first, in the order they are declared.</summary>
		public static List<Attr> AllAttrs(Entity e)
		{
			List<Attr> attrs = new List<Attr>();
			foreach (Entity s in e.supertypes)
			{
				attrs.AddRange(AllAttrs(s).Where(a => !attrs.Contains(a)));
			}
			attrs.AddRange(e.attrs);
			return attrs;
		}

		public static List<Attr> ExplicitAttrs(Entity e)
		{
			return AllAttrs(e).Where(a => a.isDerivedBy == null && a.isInverseFor == null && a.isRedeclarationOf == null).ToList();
		}

		public static Attr FindAttr(Entity e, string name)
		{
			Attr attr = AllAttrs(e).LastOrDefault(a => a.name.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (attr == null)
			{
				throw new Exception("No attribute " + name + " in " + e.name);
			}
			return attr;
		}

		/// <summary>The aggregate that a type stands for, through defined types, or null.</summary>
		public static Aggr AggrOf(ExpType t)
		{
			while (t != null && t.aggr == null && t.named is DefType)
			{
				t = ((DefType)t.named).basetype;
			}
			return t == null ? null : t.aggr;
		}

		public static long GetModel(string repository, string model)
		{
			Repository rep = Objects.Values.OfType<Repository>().FirstOrDefault(r => r.Name == repository);
			long repId = rep == null ? Add(new Repository { Name = repository }) : ids[rep];
			Model m = Objects.Values.OfType<Model>().FirstOrDefault(x => x.Rep == repId && x.Name == model);
			return m == null ? Add(new Model { Name = model, Rep = repId }) : ids[m];
		}

		public static IEnumerable<long> InstancesOf(long model)
		{
			return Objects.Where(o => o.Value is Instance && ((Instance)o.Value).Model == model).Select(o => o.Key).ToList();
		}

		public static long CreateInstance(long model, Entity entity)
		{
			Model m = Get<Model>(model);
			if (m.Schema == null && entity.name != "user_defined_entity")
			{
				m.Schema = schemas.Values.First(s => s.namedItems.ContainsValue(entity));
			}
			return Add(new Instance { Model = model, Entity = entity });
		}

		public static long CreateAggregate(long model, long owner, Attr attr, Aggr type)
		{
			Aggregate aggr = new Aggregate { Model = model, Owner = owner, Attr = attr, Type = type };
			if (type.kind == "ARRAY")
			{
				int size = int.Parse(type.high) - int.Parse(type.low) + 1;
				for (int i = 0; i < size; i++)
				{
					aggr.Items.Add(new Val(null, null));
				}
			}
			return Add(aggr);
		}

		/// <summary>Puts a value into an aggregate: -1 appends to a list, -2 to a set (once) or a bag.</summary>
		public static void PutAggr(Aggregate aggr, long index, Val val)
		{
			if (index >= 0)
			{
				aggr.Items[(int)index] = val;
			}
			else if (aggr.Type.kind != "SET" || !aggr.Items.Any(v => Equals(v.V, val.V)))
			{
				aggr.Items.Add(val);
			}
		}

		/// <summary>Whether a stored value refers to the object with this id, directly or inside aggregates.</summary>
		public static bool RefersTo(object v, long id)
		{
			if (!(v is long))
			{
				return false;
			}
			object o;
			if ((long)v == id)
			{
				return true;
			}
			return Objects.TryGetValue((long)v, out o) && o is Aggregate && ((Aggregate)o).Items.Any(x => RefersTo(x.V, id));
		}

		/// <summary>An inverse attribute: an aggregate of the instances whose forward attribute refers to this one.</summary>
		public static long Inverse(long instance, Attr inverse)
		{
			Instance inst = Get<Instance>(instance);
			string[] parts = inverse.isInverseFor.Split('.');
			Entity entity = (Entity)Find(SchemaOf(inst), parts[0]);
			Attr forward = FindAttr(entity, parts[1]);
			long aggr = CreateAggregate(inst.Model, instance, inverse, AggrOf(inverse.type));
			foreach (long id in InstancesOf(inst.Model))
			{
				Instance other = (Instance)Objects[id];
				Val val;
				if (IsSubtypeOf(other.Entity, entity) && other.Values.TryGetValue(forward, out val) && RefersTo(val.V, instance))
				{
					Get<Aggregate>(aggr).Items.Add(new Val(id, null));
				}
			}
			return aggr;
		}

		public static Schema SchemaOf(Instance inst)
		{
			return schemas.Values.First(s => s.namedItems.ContainsValue(inst.Entity));
		}

		public static void DeleteInstance(long instance)
		{
			long model = Get<Instance>(instance).Model;
			Remove(instance);
			foreach (object o in Objects.Values.ToList())
			{
				Instance inst = o as Instance;
				Aggregate aggr = o as Aggregate;
				if (inst != null && inst.Model == model)
				{
					foreach (Attr a in inst.Values.Where(v => Equals(v.Value.V, instance)).Select(v => v.Key).ToList())
					{
						inst.Values.Remove(a);
					}
				}
				if (aggr != null && aggr.Model == model)
				{
					for (int i = aggr.Items.Count - 1; i >= 0; i--)
					{
						if (Equals(aggr.Items[i].V, instance))
						{
							if (aggr.Type.kind == "ARRAY")
							{
								aggr.Items[i] = new Val(null, null);
							}
							else
							{
								aggr.Items.RemoveAt(i);
							}
						}
					}
				}
			}
		}

		public static void DeleteContents(long model)
		{
			foreach (long id in Objects.Where(o => (o.Value as Instance)?.Model == model || (o.Value as Aggregate)?.Model == model).Select(o => o.Key).ToList())
			{
				Remove(id);
			}
		}

		/// <summary>Keeps the instances and aggregates of the models as they are, for an abort.</summary>
		public static void StartTransaction(long[] models)
		{
			snapshotModels = new HashSet<long>(models);
			snapshot = Objects.Where(o => InModels(o.Value, snapshotModels)).ToDictionary(o => o.Key, o => o.Value is Instance ? (object)((Instance)o.Value).Clone() : ((Aggregate)o.Value).Clone());
		}

		public static void EndTransaction(bool abort)
		{
			if (abort && snapshot != null)
			{
				foreach (long id in Objects.Where(o => InModels(o.Value, snapshotModels)).Select(o => o.Key).ToList())
				{
					Remove(id);
				}
				foreach (KeyValuePair<long, object> o in snapshot)
				{
					Objects.Add(o.Key, o.Value);
					ids.Add(o.Value, o.Key);
				}
			}
			snapshot = null;
		}

		private static bool InModels(object o, HashSet<long> models)
		{
			return (o is Instance && models.Contains(((Instance)o).Model)) || (o is Aggregate && models.Contains(((Aggregate)o).Model));
		}

		/// <summary>
		/// Checks that every explicit attribute that is not optional has a value, and writes the result as a
		/// validation_error in model EDM_ValidationResults of repository SystemRepository.
		/// </summary>
		public static long Validate(IEnumerable<long> instances)
		{
			Schema vs = GetSchema("edm_validation_result_schema");
			long results = GetModel("SystemRepository", "EDM_ValidationResults");
			Entity error = (Entity)Find(vs, "validation_error"), required = (Entity)Find(vs, "required_attribute_error"), attribute = (Entity)Find(vs, "attribute");
			long result = CreateInstance(results, error);
			Attr errorsAttr = FindAttr(error, "errors");
			long errors = CreateAggregate(results, result, errorsAttr, errorsAttr.type.aggr);
			Get<Instance>(result).Values[errorsAttr] = new Val(errors, null);
			foreach (long id in instances)
			{
				Instance inst = Get<Instance>(id);
				// Only missing required attributes are reported; WHERE rules, UNIQUE rules and
				// aggregate bounds, which EXPRESS defines and full validation checks, go unchecked
				// here.
				List<Attr> missing = ExplicitAttrs(inst.Entity).Where(a => !a.isOptional && !inst.Values.ContainsKey(a)).ToList();
				if (missing.Count == 0)
				{
					continue;
				}
				long err = CreateInstance(results, required);
				Instance errInst = Get<Instance>(err);
				errInst.Values[FindAttr(required, "instance")] = new Val(id, null);
				Attr attrsAttr = FindAttr(required, "attributes");
				long names = CreateAggregate(results, err, attrsAttr, attrsAttr.type.aggr);
				errInst.Values[attrsAttr] = new Val(names, null);
				foreach (Attr a in missing)
				{
					long name = CreateInstance(results, attribute);
					Get<Instance>(name).Values[FindAttr(attribute, "name")] = new Val(a.name, null);
					Get<Aggregate>(names).Items.Add(new Val(name, null));
				}
				Get<Aggregate>(errors).Items.Add(new Val(err, null));
			}
			return result;
		}
	}
}
