/*
 * Writes every entity instance of the model as ISO 10303-21 text: a fixed header with the current
 * local time and the upper-cased schema name, a DATA section with one line per instance, then the
 * closing markers, after which the stream is closed. serialize first numbers every instance into
 * xmlIDsByObj and only then writes, because entity references anywhere in the output are resolved
 * through that map. processEntity writes one instance line and hands each attribute value to
 * processAggregate, the two process*Defined methods or processPrimitive, which call each other
 * recursively for nested lists and typed values. The step and xmlIDsByObj fields are set by
 * serialize, so the other methods only work during that call.
 */
using Melvedex.Express.runtime.basetypes;
using System.Collections.Generic;
using System;
using System.IO;
using System.Collections;
using System.Threading;

namespace Melvedex.Express.runtime.impl {
	public class IsoP21STEPSerializer : CommonImportExport {
		/// <summary>
		/// Maps each instance to its instance number; filled completely before any line is written.
		/// </summary>
		protected IDictionary<object, int> xmlIDsByObj;

		protected StepWriter step;
		/// <summary>
		/// Scratch buffer for one type's supertype chain; a chain longer than 100 types does not
		/// fit.
		/// </summary>
		protected TypeInfo[] tmpList = new TypeInfo[100];

		public IsoP21STEPSerializer(ModelType model, bool allowsConcurrency) : base(model, allowsConcurrency) {}

		public void serialize(Stream stepWriter) {
			System.Collections.Generic.IEnumerable<EntityType> it = model.selectInstances<EntityType>(true);

			step = new StepWriter(stepWriter);
			// Local time in the form 2024-05-01T13:45:00, without a zone offset.
			string date = DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");

			step.Write("ISO-10303-21;\n");
			step.Write("HEADER;\n");
			step.Write("FILE_DESCRIPTION((''),'2;1');\n");
			step.Write("FILE_NAME('','" + date + "',('ANONYMOUS USER'),('ANONYMOUS ORGANISATION'),'EDM IfcLib','','');\n");
			step.Write("FILE_SCHEMA(('" + si.edmName.ToUpperInvariant() + "'));\n");
			step.Write("ENDSEC;\n");
			step.Write("DATA;\n");
			xmlIDsByObj = new Dictionary<object, int>();

			Console.WriteLine("Write start " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);
			int i = 1;
			// Numbers start at 1, so the third instance returned becomes #3; adding the same
			// instance twice throws.
			foreach (Object obj in it) {
				xmlIDsByObj.Add(obj, i++);
			}
			Console.WriteLine("Write index built " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);
			// Writing starts only after every instance has a number, so references to instances
			// written later still resolve.
			foreach (KeyValuePair<Object, int> item in xmlIDsByObj) {
				this.processEntity((EntityType) item.Key, item.Value);
			}
			Console.WriteLine("Write end " + Thread.CurrentThread.GetHashCode() + " / " + DateTime.Now);
			step.Write("ENDSEC;\n" + "END-ISO-10303-21;\n");
			step.Close();
		}

		private void processEntity(EntityType o, int id) {
			TypeInfo ti = si.typesByFacade[o.getFacadeType()];

			// For this type the keyword is the instance's own Name, upper-cased and prefixed with
			// '!', and the Attributes list is written without its own parentheses because "(" is
			// already open; a null list gives "()".
			if (udeTypeInfo == ti) {
				step.WriteId(id);
				step.Write("= !" + ti.facade.GetProperty("Name").GetValue(o, null).ToString().ToUpperInvariant() + "(");

				Aggregate item = (Aggregate) ti.facade.GetProperty("Attributes").GetValue(o, null);

				if (item != null) {
					processAggregate(item, true);
				}
			} else {
				step.WriteId(id);
				step.Write('=');
				step.Write(ti.edmNameUpper);
				step.Write('(');
				int pos = 0;
				bool first = true;

				TypeInfo pp = ti;
				// Collects the chain from the instance's type up to the root; for C extends B
				// extends A the list is [C,B,A] with pos 3, and the loop below walks it backwards,
				// so A's attributes come first.
				while (pp != null) {
					tmpList[pos] = pp;
					pp = pp.parent;
					pos++;
				}
				while (pos > 0) {
					pos--;
					AttrInfo[] pis = tmpList[pos].attrs;
					for (int kcnt = 0, kmax = pis.Length; kcnt < kmax; kcnt++) {
						AttrInfo ai = pis[kcnt];
						// Derived and inverse attributes have no slot in the instance line, so
						// they are skipped without a separator.
						if (ai.isDerivedBy != null || ai.isInverseFor != null) {
							continue;
						}
						if (!first) {
							step.Write(',');
						} else {
							first = false;
						}
						// A redeclared attribute, or one made derived in this type, keeps its slot
						// but is written as '*'.
						bool redef = ai.isRedeclarationOf != null || ai.redeclaredAsDerivedIn(ti.facade);

						if (redef) {
							step.Write('*');
						} else {
							object item = ai.getValue(o);

							if (item == null) {
								processNull();
							} else if (item is DefinedType) {
								if (item is DefinedTypePrimitive) {
									DefinedTypePrimitive it = (DefinedTypePrimitive) item;
									Type selType = ai.pi.PropertyType;

									// Passing the type only when the declared property type is an
									// interface makes the value carry its type name, as in
									// NAME(value).
									processPrimitiveDefined(it, selType.IsInterface ? selType : null);
								} else {
									DefinedTypeAggregate it = (DefinedTypeAggregate) item;
									Type selType = ai.pi.PropertyType;

									processAggregateDefined(it, selType.IsInterface ? selType : null);
								}
							} else if (item is Aggregate) {
								processAggregate((Aggregate) item);
							} else {
								processPrimitive(item);
							}
						}
					}
				}
			}
			step.Write(");");
			step.WriteNewLine();
		}

		/// <summary>
		/// Compares by reference identity while hashing with each object's own GetHashCode.
		/// </summary>
		private class InstanceComparer : EqualityComparer<Object> {

			public override bool Equals(object o1, object o2) {
				return o1 == o2;
			}

			public override int GetHashCode(object o1) {
				return o1.GetHashCode();
			}
		}

		private void processAggregateDefined(DefinedTypeAggregate o, Type selType) {
			if (selType != null) {
				step.Write(si.typesByFacade[o.getFacadeType()].edmNameUpper);
				step.Write('(');
				processAggregate((Aggregate) o.ValueAsObject);
				step.Write(')');
				return;
			}
			processAggregate((Aggregate) o.ValueAsObject);
		}

		/// <summary>
		/// skipPar leaves out the outer parentheses for callers that have already opened one.
		/// </summary>
		private void processAggregate(Aggregate o, bool skipPar = false) {
			int len = o.Length;
			Type elemType = o.ElementType;

			// Elements get a type-name wrapper only when the declared element type is an
			// interface, matching the rule used for attributes.
			if (!elemType.IsInterface) {
				elemType = null;
			}
			if (!skipPar) {
				step.Write('(');
			}
			for (int i = 0; i < len; i++) {
				if (i > 0) {
					step.Write(',');
				}
				object item = o.getByIndex(i);

				if (item == null) {
					processNull();
				} else if (item is DefinedType) {
					if (item is DefinedTypePrimitive) {
						processPrimitiveDefined((DefinedTypePrimitive) item, elemType);
					} else {
						processAggregateDefined((DefinedTypeAggregate) item, elemType);
					}
				} else if (item is Aggregate) {
					processAggregate((Aggregate) item);
				} else {
					processPrimitive(item);
				}
			}
			if (!skipPar) {
				step.Write(')');
			}
		}

		private void processPrimitiveDefined(DefinedTypePrimitive o, Type selType) {
			if (selType != null) {
				step.Write(si.typesByFacade[o.getFacadeType()].edmNameUpper);
				step.Write('(');
				processPrimitive(o.ValueAsObject);
				step.Write(')');
				return;
			}
			processPrimitive(o.ValueAsObject);
		}

		/// <summary>
		/// An entity becomes its #number, so it must be one of the numbered model instances or the
		/// lookup throws; any value not matched above must be a boxed long for the final cast to
		/// succeed.
		/// </summary>
		private void processPrimitive(object o){
			if (o is EntityType) {
				step.WriteId(xmlIDsByObj[o]);
			} else if (o is LogicalType) {
				step.WriteLogical((LogicalType) o);
			} else if (o is Enum) {
				step.WriteEnum(Enum.GetName(o.GetType(), o), false);
			} else if (o is double) {
				step.WriteDouble((double) o);
			} else if (o is bool) {
				step.WriteBool((bool) o);
			} else if (o is string) {
				step.WriteEncoded((string) o);
			} else {
				step.WriteLong((long) o);
			}
		}

		private void processNull() {
			step.Write('$');
		}
	}
}
