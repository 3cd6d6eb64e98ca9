/*
 * Reads ISO 10303-21 (STEP) exchange data into a model in two passes, alongside two lighter
 * readers that only walk the same token stream. The first pass of
 * IsoP21STEPDeserializer.deserialize creates one empty instance per entity id. It also records
 * byte offsets that split the data into chunks just over 1,000,000 bytes. The second pass runs
 * sequentially or on four thread-pool workers that take chunks in turn from the shared stream. It
 * fills attributes and resolves references against the first-pass instances. Model options for
 * indexes, inverses and creation callbacks are changed for the read and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melvedex.Express.runtime.basetypes;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Threading;


namespace Melvedex.Express.runtime.impl
{
	//cons : no inverses available on readtime
	//cons: inverses on demand create array (as they were derived on readtime)
	public class IsoP21STEPDeserializer : CommonImportExport
	{
		/// <summary>
		/// Entity id to instance; filled in the first pass and only looked up during the second, so
		/// workers share it without writing to it.
		/// </summary>
		protected IDictionary<long, Object> foundByID;
		protected CreateElementDelegate _create;
		/// <summary>
		/// Index into poss of the last chunk end handed out; workers advance it under a lock on
		/// poss.
		/// </summary>
		protected int possIdx;
		/// <summary>
		/// Chunk start offsets: the first entity, each boundary past 1,000,000 bytes, and finally
		/// the end of the data.
		/// </summary>
		protected IList<int> poss;

		public IsoP21STEPDeserializer(ModelType model, bool allowsConcurrency, CreateElementDelegate _create = null )
			: base(model, allowsConcurrency)
		{
			this._create = _create;
		}

		public int deserialize(Stream stepReader)
		{
			// The original option values are kept so the finally block can restore them whatever
			// the outcome.
			Object orgLazyInverses = model.getOption("LazyInverses");
			Object orgOnEntityCreate = model.getOption("OnEntityCreate");
			Object orgAllowIndexes = model.getOption("AllowIndexes");
			
			try
			{
				model.setOption("AllowIndexes",false); // no indexes in multitpread env 
				model.setOption("LazyInverses", true); //no inverses on read
				model.setOption("OnEntityCreate", null); // set after read 

				StepReader step = new StepReader(stepReader);
				// The second pass rereads the same stream from offset 0, so Seek is required.
				if (!stepReader.CanSeek) throw new Exception("Stream should support Seek to allow 2 passes");
				if (!step.SkipToFirstEntity()) return -1;
				foundByID = new Dictionary<long, Object>();

				//get positions for multithreads
				poss = new List<int>(1000);
				Console.WriteLine("First pass start " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);
				// Positions are sampled before ReadEntityId, so every recorded offset is the start
				// of an entity id.
				var lastPos = step.Pos;
				var maxSz = 0;
				poss.Add(lastPos);
				var hasNext = true; bool isFirst = true;
				while (hasNext)
				{
					if (isFirst)
						isFirst = false;
					else
					{
						var p = step.Pos;
						// Example: the first entity is at 120 and a later one starts at 1,000,500.
						// The gap of 1,000,380 exceeds the limit, so 1,000,500 becomes a boundary
						// and maxSz rises to 1,000,380.
						if ((p - lastPos) > 1000000)
						{
							maxSz = (p - lastPos) > maxSz ? (p - lastPos) : maxSz;
							lastPos = p;
							poss.Add(lastPos);
						}
					}
					var id = step.ReadEntityId();
					var iName = step.ReadEntityName();
					// A name starting with '!' is user-defined: '!FOO' creates a UDE instance
					// named 'FOO'. Any other name must be in the uppercase type table, or the
					// lookup throws.
					var t = iName[0] == '!' ? udeTypeInfo : si.typesByEdmNameUppercase[iName];
					Object inst;
					// Add throws on a repeated entity id.
					foundByID.Add(id, inst = model.create(t.facade));
					if (t == udeTypeInfo)
					{
						udeTypeInfo.facade.GetProperty("Name").SetValue(inst, iName.Substring(1), null);
					}
					hasNext = step.SkipToEntityId();
				}
				// The tail chunk is measured too, so the worker buffer fits every chunk.
				maxSz = step.Pos - lastPos > maxSz ? step.Pos - lastPos : maxSz;
				poss.Add(step.Pos);
				stepReader.Seek(0, SeekOrigin.Begin);
				Console.WriteLine("First pass end " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);

				Console.WriteLine("ALL Start " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);


				// Count includes the first offset and the end offset, so fewer than 5 means at
				// most three chunks, which are read sequentially.
				if ( ! allowsConcurrency || poss.Count<5) 
				{
					new _intIsoP21STEPDeserializer(this, stepReader).deserialize();
				}
				else
				{

					//start from beginning			
					for (var i = 0; i < poss[0]; i++)  //not to have to look to see if I am on end of first
					{ 
						// Workers read chunks back to back from the shared stream, so it must
						// first stand at poss[0], where the first chunk begins.
						stepReader.ReadByte(); // skip first iter 
					}

					// Four workers, each with one done-event and one error slot; the index in its
					// state array picks the slot.
					var s = 4;
					var doneEvents = new System.Threading.ManualResetEvent[s];
					var errors = new System.Exception[s];
					// Holding the lock while queueing keeps every worker waiting at its first
					// chunk claim until all four are queued.
					lock (poss)
					{
						for (var i = 0; i < doneEvents.Length; i++)
						{
							doneEvents[i] = new ManualResetEvent(false);
							ThreadPool.QueueUserWorkItem(
								new _intIsoP21STEPDeserializer(this, stepReader, maxSz).deserialize,
								new object[] { doneEvents[i], errors, i});
						}
					}

					// Once all workers have signalled, the first stored error in slot order is
					// rethrown.
					WaitHandle.WaitAll(doneEvents);
					for (var i = 0; i < doneEvents.Length; i++)
					{
						if (errors[i] != null) throw errors[i];
					}
				}
				Console.WriteLine("ALL End " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);
				// The result is the number of entity ids found in the first pass.
				return foundByID.Count;
			}
			finally
			{
				model.setOption("AllowIndexes", orgAllowIndexes); //rebuild 
				Console.WriteLine("Inverse rebuild start " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);
				// LazyInverses was forced to true for the read, so it is set back only when its
				// original value was something else.
				if (!true.Equals( orgLazyInverses)) model.setOption("LazyInverses", orgLazyInverses); //rebuild indexes
				Console.WriteLine("Inverse rebuild end " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);
				model.setOption("OnEntityCreate", orgOnEntityCreate);

			}
		}
		/// <summary>
		/// Second-pass reader that fills the attributes of first-pass instances. With maxSz -1 it
		/// parses the whole stream; otherwise it runs as a worker claiming chunks.
		/// </summary>
		public class _intIsoP21STEPDeserializer
		{

			protected IsoP21STEPDeserializer parent;
			protected StepReader step;
			protected Stream stepReader;
			/// <summary>
			/// Holds one entity's type chain, most derived first; sized for chains of up to 100
			/// types.
			/// </summary>
			protected TypeInfo[] tmpList = new TypeInfo[100];
			/// <summary>
			/// Set by readClass when a typed wrapper around a collection already stored it in the
			/// parent, so callers must not store it again.
			/// </summary>
			private bool valueSetInside;
			/// <summary>
			/// -1 selects sequential mode; otherwise it is the largest chunk size, used for the
			/// reusable buffer.
			/// </summary>
			int maxSz = -1;

			public _intIsoP21STEPDeserializer(IsoP21STEPDeserializer parent, Stream stepReader, int maxSz=-1)
			{
				this.stepReader = stepReader;
				this.parent = parent;
				this.maxSz = maxSz;
			}

			public void deserialize(Object state = null)
			{
				//if this version is being used, there is no work record 
				if (maxSz == -1)
				{
					// Each readClass call consumes one entity; the loop stops once the next token
					// is no longer an entity id.
					step = new StepReader(stepReader);
					if (!step.SkipToFirstEntity()) return;
					do
					{
						readClass(null, null); //entityId type
					}
					while (step.PosType == StepReader.StepS.EntityId);
					return;
				}
				var args = (Object[])state;
				var sync = (ManualResetEvent)args[0];
				Console.WriteLine("Start " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);
				try
				{
					var tmpBuff = new Byte[maxSz];
					while (true)
					{
						int sz = 0; 
						int rd = 0;
						// Claiming an index and reading its bytes share one lock, so chunks leave
						// the shared stream in poss order. Example: with poss [120, 1000500,
						// 2001000], the first claim takes idx 1 and reads 1,000,380 bytes, and the
						// second takes idx 2. A third claim finds possIdx at Count-1 and stops.
						lock (parent.poss) //first thing to do..
						{
							if (parent.possIdx >= parent.poss.Count - 1) { break; }
							parent.possIdx++;
							sz = parent.poss[parent.possIdx] - parent.poss[parent.possIdx - 1];
							rd = stepReader.Read(tmpBuff, 0, sz);
						}
						// Every chunk starts at an entity id, so a fresh StepReader over the
						// buffer parses it independently; rd limits it to the bytes actually read.
						step = new StepReader(new MemoryStream(tmpBuff,0,rd) ); 
						if (!step.SkipToFirstEntity()) break;
						do
						{
							readClass(null, null); //entityId type
						}
						while (step.PosType == StepReader.StepS.EntityId);
					}
				}
				catch (Exception e)
				{
					((Exception[])args[1])[(int)args[2]] = e;
				}
				finally
				{
					// The event is set even after an error, so WaitAll in the caller always
					// returns.
					sync.Set();
					Console.WriteLine("End " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);
				}
			}

			protected Object readClass(Object parentEntityOrAggr, Object indexOrProperty) 
			{
				valueSetInside = false;
				if (step.PosType == StepReader.StepS.NullValue) { return step.ReadNullValue(); }
				// References resolve to first-pass instances; an id never defined throws
				// KeyNotFoundException.
				if (step.PosType == StepReader.StepS.EntityRefValue) { //generaly skiped
					return parent.foundByID[step.ReadEntityRefValue()];
				}
				if (step.PosType == StepReader.StepS.EntityId)
				{
					// The entity name was already used in the first pass, so here it is only
					// consumed.
					var res = parent.foundByID[step.ReadEntityId()];
					step.ReadEntityName(); //type
					var cls = res.GetType();

					//has it UDE ?
					if (parent.udeTypeInfo.facade.IsInstanceOfType(res))
					{
						// A user-defined entity has no schema, so all its arguments go into
						// Attributes. The list is read without its own opening and closing calls;
						// ReadEnd below closes it.
						readCollection(null, res, parent.udeTypeInfo.facade.GetProperty("Attributes"), true);
					}
					else
					{
						// The chain is gathered most derived first and then replayed from the
						// root, because supertype attributes come before subtype ones in the data.
						int i = 0;
						TypeInfo t = parent.si.typesByFacade[((EntityType)res).getFacadeType()];
						while (t != null)
						{
							tmpList[i] = t; t = t.parent; i++;
						}
						while (i > 0)
						{
							var t2 = tmpList[--i];
							foreach (var attr in t2.attrs)
							{
								// Derived and inverse attributes have no slot in the data.
								// Redeclarations, and attributes that cls redeclares as derived,
								// still occupy a slot, which is consumed without storing.
								if (attr.isDerivedBy == null && attr.isInverseFor == null)
								{
									var sk = attr.isRedeclarationOf != null || attr.redeclaredAsDerivedIn(cls);
									if (!sk)
									{
										readProp(res, attr);
									}
									else
									{
										step.ReadValue();
									}
								}
							}
						}
					}
					step.ReadEnd();
					return res;
				}
				//simple type(which value is wrapped  - #23=IFCMASS(<someValue>);
				if (step.PosType == StepReader.StepS.DefinedStart)
				{
					Object res = null;
					// Example: for IFCMASS(2.5) the name is looked up in the uppercase type table
					// and 2.5 is read as that facade type's primitive.
					var t = step.ReadDefined();
					var c = parent.si.typesByEdmNameUppercase[t].facade;
					if (step.PosType == StepReader.StepS.CollectionStart) { readCollection(c, parentEntityOrAggr, indexOrProperty); valueSetInside = true; } //rare case like IFCBOOLEAN ( (t|f)) 
					else res = readPrimitive(c);
					step.ReadEnd();
					return res; //extract value from wrapper
				}
				return null;
			}

			protected void readProp(Object o, AttrInfo attrInfo)
			{
				// A null leaves the property untouched.
				if (step.PosType == StepReader.StepS.NullValue) { step.ReadNullValue(); return; }
				if (step.PosType == StepReader.StepS.CollectionStart) { readCollection(attrInfo.pi.PropertyType, o, attrInfo.pi); return; }
				if (step.PosType == StepReader.StepS.Value || step.PosType == StepReader.StepS.StringValue) { attrInfo.setValue(o, readPrimitive(attrInfo.pi.PropertyType)); return; }
				//implied wrapper?
				var res = readClass(o, attrInfo.pi);
				if (res != null && !valueSetInside) { attrInfo.setValue(o, fix_DefTypes(res, attrInfo.pi.PropertyType)); }
			}

			protected Object readCollection(Type colTDef, Object parentEntityOrAggr, Object indexOrProperty, Boolean skipParenthesis = false)
			{
				var origColType = colTDef; //used to retrieve elements def
				// A null definition means no declared element type: the generic aggregate is used,
				// and elements are typed by readPrimitiveAuto.
				if (colTDef == null) { colTDef = parent.genericAggrType; }
				// create Collection
				var col = parentEntityOrAggr == null ? colTDef.GetConstructor(new Type[] { }).Invoke(new Object[] { }) : hlp_CreateViaParent(parent.model, colTDef, parentEntityOrAggr, indexOrProperty, parent._create);
				var x = DTAggr2Aggr(col);
				var isArr = typeof(ArrayType<>).Equals(((Aggregate)x).getFacadeType().GetGenericTypeDefinition());
				//look inside def to find elements type
				Type colEType = origColType == null ? null : ((Aggregate)x).getFacadeType().GetGenericArguments()[0]; //ALIAS has no colTDef, but could be collection without def- of ([],[],[])
				if (!skipParenthesis) step.ReadCollection();
				// Only arrays get explicit positions counting from 0; every element of other
				// aggregates is stored with index -1.
				var i = isArr ? 0 : -1;
				while (step.PosType != StepReader.StepS.End)
				{
					// A null element is consumed but not stored, though for arrays the position
					// still advances.
					if (step.PosType == StepReader.StepS.NullValue) { step.ReadNullValue(); }
					else if (step.PosType == StepReader.StepS.Value || step.PosType == StepReader.StepS.StringValue) { ((Aggregate)x).setByIndex(i, readPrimitive(colEType)); }
					else if (step.PosType == StepReader.StepS.CollectionStart) { readCollection(colEType, x, i); } //inner collection can have defined type
					else
					{
						var res = readClass(x, i);
						if (res != null && !valueSetInside) { ((Aggregate)x).setByIndex(i, fix_DefTypes(res, colEType)); }
					}
					if (isArr) i++;
				}
				if (!skipParenthesis) step.ReadEnd();
				return col;
			}

			/// <summary>
			/// Checks run in a fixed order: logical before enum, enum before nullable unwrapping,
			/// then doubles, bools, other value types as long, and strings. Last come defined
			/// types, whose inner value is read recursively and wrapped by newInst.
			/// </summary>
			private Object readPrimitive(Type tDef)
			{
				if (tDef == null) { return readPrimitiveAuto(); }
				if (typeof(LogicalType).Equals(tDef)) return step.ReadValueAsLogical();
				if (tDef.IsEnum) return step.ReadValueAsEnum(tDef); //go via converter to expected java enum
				if (tDef.IsGenericType) return readPrimitive(Nullable.GetUnderlyingType(tDef));
				if (tDef.IsValueType)
				{
					if (typeof(Double).Equals(tDef))
					{
						// XmlConvert parses with invariant formatting, regardless of the thread
						// culture.
						return XmlConvert.ToDouble(step.ReadValue());
					}
					if (typeof(bool).Equals(tDef)) return step.ReadValueAsBool();
					return step.ReadValueAsLong();
				}
				else
				{
					if (typeof(String).Equals(tDef))
					{
						return step.ReadStringValue();
					}
					else
					{
						// Any other reference type must be a defined type known to the schema, or
						// this lookup throws.
						var tarType = parent.si.typesByFacade[tDef];
						return tarType.newInst.Invoke( readPrimitive(tarType.defTypeValueType) );
					}
				}
			}

			private Object readPrimitiveAuto() //here are not allowed to read enums or double - there is no declaration
			{
				if (step.PosType == StepReader.StepS.StringValue)
				{
					return step.ReadStringValue();
				}
				var anyVal = step.ReadValue();
				var t = StepReader.detectPrimitiveType(anyVal);
				if (typeof(long).Equals(t)) return long.Parse(anyVal);
				if (typeof(double).Equals(t)) return XmlConvert.ToDouble(anyVal);
				// Without a declaration an enumeration literal is read as a logical: .U. is
				// UNKNOWN, .T. is true, and any other literal, such as .F., is false.
				if (typeof(Enum).Equals(t))
				{
					if (".U.".Equals(anyVal)) return LogicalType.UNKNOWN;
					else return ".T.".Equals(anyVal);
				}
				throw new Exception("Unsupported type in UDE");
			}
		}//end of _int class
	}//end of deserializer class

	/// <summary>
	/// Walks a STEP stream without building a model, keeping only placeholders and printing counts
	/// of each token kind.
	/// </summary>
	public class NullSTEPDeserializer : CommonImportExport
	{
		protected HashSet<long> foundByID;
		/// <summary>
		/// Placeholders are added at the front: an empty array sized to each entity's or
		/// collection's argument count, plus the raw reference, value and string tokens.
		/// </summary>
		protected LinkedList<Object> vals = new LinkedList<Object>();
		protected StepReader step;
		/// <summary>
		/// Counters, printed at the end: _e entities, _d typed wrappers, _c collections, _n nulls,
		/// _r references, _v plain values, _s strings.
		/// </summary>
		protected int _e;
		protected int _d;
		protected int _c;
		protected int _n;
		protected int _r;
		protected int _v;
		protected int _s;

		public NullSTEPDeserializer(ModelType model, bool allowsConcurrency)
			: base(model, allowsConcurrency)
		{
		}

		public int deserialize(Stream stepReader)
		{
			var ti = DateTime.UtcNow.Ticks;
			step = new StepReader(stepReader);
			var tf = DateTime.UtcNow.Ticks;
			// Ticks are 100 ns, so dividing by 10,000 gives milliseconds.
			Console.WriteLine(" - createtime: " + ((tf - ti) / 10000.0D)); //100nano to milisec
			foundByID = new HashSet<long>();
			if (!step.SkipToFirstEntity()) return -1;
			do
			{
				step.ReadEntityId();
				step.ReadEntityName();
				var p = 0;
				while (step.PosType != StepReader.StepS.End)
				{
					readNestedVal();
					p++;
				}
				step.ReadEnd();
				_e++;
				vals.AddFirst(new Object[p]);
			} while (step.PosType == StepReader.StepS.EntityId);
			Console.WriteLine(" totals : _e=" + _e + ", _d=" + _d + ", _c=" + _c + ", _n=" + _n + ", _r=" + _r + ", _v=" + _v + ", _s=" + _s);

			return foundByID.Count;
		}

		private void readNestedVal()
		{
			switch (step.PosType)
			{
				case StepReader.StepS.DefinedStart:
					// A typed wrapper recurses into its single inner value.
					step.ReadDefined(); readNestedVal(); step.ReadEnd(); _d++;
					break;
				case StepReader.StepS.CollectionStart:
					step.ReadCollection();
					var p = 0;
					while (step.PosType != StepReader.StepS.End) { readNestedVal(); p++; }
					step.ReadEnd(); _c++;
					vals.AddFirst(new Object[p]);
					break;
				case StepReader.StepS.NullValue: step.ReadNullValue(); _n++; break;
				case StepReader.StepS.EntityRefValue:
					var ev = step.ReadEntityRefValue(); _r++;
					vals.AddFirst(ev);
					break;
				case StepReader.StepS.Value:
					var sv = step.ReadValue(); _v++;
					vals.AddFirst(sv);
					break;
				case StepReader.StepS.StringValue:
					var s = step.ReadStringValue(); _s++;
					vals.AddFirst(s);
					break;
				default: throw new Exception("Unexpected " + step.PosType);
			}

		}
	}


	/// <summary>
	/// Reads documentation entities from a STEP file into DocItem records and writes them as
	/// comma-separated text lines.
	/// </summary>
	public class IFCDOCSTEPDeserializer : CommonImportExport
	{
		public class DocItem
		{
			public string id;
			public string name;
			public string text;
			/// <summary>
			/// Comma-joined entity ids of child items, as flattened by readNestedVal.
			/// </summary>
			public string subids;
			public List<DocItem> nested;
		}

		protected StepReader step;
		protected Stream _out;

		protected Dictionary<string, DocItem> AllItems = new Dictionary<string, DocItem>();
		protected List<DocItem> rootItems = new List<DocItem>();

		/// <summary>
		/// Only these entity names become items; other entities are parsed and dropped.
		/// </summary>
		protected static readonly HashSet<string> known = new HashSet<string>() { "DOCSELECT", "DOCATTRIBUTE", "DOCENTITY", "DOCENUMERATION", "DOCDEFINED"  };

		public IFCDOCSTEPDeserializer(ModelType model, Stream _out)
			: base(model, false)
		{
			this._out = _out;
		}


		public int deserialize(Stream stepReader)
		{
			step = new StepReader(stepReader);
			if (!step.SkipToFirstEntity()) return -1;
			var sb = new StringBuilder(10000);
			do
			{
				long nid = step.ReadEntityId();
				String type = step.ReadEntityName();
				DocItem item = null;
				if (known.Contains(type))
				{
					item = new DocItem();
					// Ids are stored as plain numeric text so they match the ids flattened into
					// subids.
					item.id = nid + "";
					AllItems.Add(item.id, item);
					if ("DOCENTITY".Equals(type)) rootItems.Add(item);
				}
				var p = 0;
				while (step.PosType != StepReader.StepS.End)
				{
					sb.Clear();
					readNestedVal(sb);
					// Argument 0 is the name and argument 1 the text; for DOCENTITY, argument 15
					// lists the children.
					if (item != null && p == 0) item.name = sb.ToString();
					if (item != null && p == 1) item.text = sb.ToString();
					if ("DOCENTITY".Equals(type) && p == 15) item.subids = sb.ToString();
					p++;
				}

				step.ReadEnd();

			} while (step.PosType == StepReader.StepS.EntityId);

			//create nested attr
			foreach (var it in rootItems)
			{
				// Each child id must belong to an item of a known type, or the lookup throws.
				if (!string.IsNullOrEmpty(it.subids))
				{
					it.nested = new List<DocItem>();
					foreach(var ch in it.subids.Split(','))
						it.nested.Add(AllItems[ch]);
				}
			}

			return rootItems.Count;
		}

		public void write()
		{
			var sb = new StringBuilder(100000);

			foreach (var it in rootItems)
			{
				var t = it.text;
				t = cleanUpHTML(t.Replace("\n", " ").Replace("\r","").Replace("\t", " "));
				// Each root gives a line 'name,,text' and each child gives 'root,child,text';
				// commas inside the text are not escaped.
				sb.Append(it.name+ ",," + t + "\n");
				if (!string.IsNullOrEmpty(it.subids))
				{
					foreach (var n in it.nested)
					{
						var n1 = n.text;
						n1 = cleanUpHTML(n1.Replace("\n", " ").Replace("\r", "").Replace("\t", " "));
						sb.Append(it.name+","+n.name + "," + n1 + "\n");
					}

				}
			}

			var txt=	Encoding.UTF8.GetBytes(sb.ToString());
			// All output is built in memory and written once as UTF-8 with no byte order mark.
			_out.Write(txt, 0, txt.Length);
		}

		private void readNestedVal(StringBuilder sb)
		{
			switch (step.PosType)
			{
				case StepReader.StepS.DefinedStart:
					step.ReadDefined(); readNestedVal(sb); step.ReadEnd();
					break;
				case StepReader.StepS.CollectionStart:
					step.ReadCollection();
					var p = 0;
					while (step.PosType != StepReader.StepS.End) 
					{ 
						// Elements are joined with commas and nulls add nothing, so (#12,$,#34)
						// becomes 12,34.
						if (p!=0) sb.Append(",");
						readNestedVal(sb); p++; }
					step.ReadEnd();
					break;
				case StepReader.StepS.NullValue: step.ReadNullValue();  break;
				case StepReader.StepS.EntityRefValue:
					var ev = step.ReadEntityRefValue(); 
					sb.Append(ev);
					break;
				case StepReader.StepS.Value:
					var sv = step.ReadValue();
					sb.Append(sv);
					break;
				case StepReader.StepS.StringValue:
					var s = step.ReadStringValue(); 
					sb.Append(s);
					break;
				default: throw new Exception("Unexpected " + step.PosType);
			}

		}

		/// <summary>
		/// Tag matching is case sensitive, and only the uppercase tags listed are handled.
		/// </summary>
		private string cleanUpHTML(string s)
		{
			int pos;
			// The text after the '>' that closes the tag at p; an unclosed tag takes the rest.
			Func<int, string> after = p => { int close = s.IndexOf('>', p); return close == -1 ? "" : s.Substring(close + 1); };
			// After a tag is cut, the search resumes at the same position, since the following
			// text has moved there.
			for (pos = s.IndexOf("<FONT"); pos != -1; pos = s.IndexOf("<FONT",pos)) s = s.Substring(0, pos) + after(pos);
			for (pos = s.IndexOf("<IMG"); pos != -1; pos = s.IndexOf("<IMG", pos)) s = s.Substring(0, pos) + after(pos);
			// '<P class=x>' becomes '<P>'.
			for (pos = s.IndexOf("<P "); pos != -1; pos = s.IndexOf("<P ", pos)) s = s.Substring(0, pos) + "<P>" + after(pos);
	  		//remove some stuff		
			s = s.Replace("</FONT>","").Replace("<EPM-HTML>","").Replace("</EPM-HTML>","").Replace("<I>", "").Replace("</I>", "")
				.Replace("<B>", "").Replace("</B>", "").Replace("<U>", "").Replace("</U>", "").Replace("</I>", "");
			s = s.Replace("<SUP>", "").Replace("</SUP>", "");
      //allow only P with multi line
			s = s.Replace("<BLOCKQUOTE>", "<P>").Replace("</BLOCKQUOTE>", "</P>");
      //close unterminated P
			for (var startPos = s.IndexOf("<P>"); startPos!=-1; startPos = s.IndexOf("<P>", startPos+1))
			{
				var next = s.IndexOf("<P>", startPos + 1);
				var end = s.IndexOf("</P>", startPos + 1);
				if (end == -1 || (next!=-1 && next < end))
				{ //dont have a end
					if (next == -1) s += "</P>";
					else s = s.Substring(0,next) + "</P>" + s.Substring(next);
				}
			}
			return s;
		}
	}
}
