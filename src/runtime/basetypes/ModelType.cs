/*
 * Defines the abstract model facade that holds entity instances, plus a coordinator for
 * transactions spanning several models. Concrete implementations are found by reflection through
 * getModelFactory, and base creation falls back to a dummy factory named invalid. File import and
 * export, copying and validation delegate to helper classes, each told through allowsConcurrency
 * whether to run concurrently; readers and copiers also get getCreateElementDelegate. Transactions
 * group models by their ITransaction implementation and drive start, prepare, commit or rollback
 * on each group.
 */
using System;
using System.Xml;
using Melvedex.Express.runtime.impl;
using System.Collections.Generic;
using static Melvedex.Express.runtime.impl.CommonImportExport;
using System.IO;

namespace Melvedex.Express.runtime.basetypes
{
    public class NoWriteException : Exception
    {
        public NoWriteException(string msg) : base(msg) { }
    }
}


namespace Melvedex.Express.runtime.basetypes
{
    public abstract class ModelType
    {
        public const String Implementation_LocalEDM = "localedm";
        public const String Implementation_NoEDM = "noedm";

        /// <summary>
        /// Option keys for setOption and getOption; IfcGUIDAutoSetter reads and writes
        /// Option_OnEntityCreate as an IList of OnEntityCreate.
        /// </summary>
        public const String Option_LazyInverses = "LazyInverses";
        public const String Option_OnEntityCreate = "OnEntityCreate";
        public const String Option_DoResetPreloadedDBData = "DoResetPreloadedDBData";

        /// <summary> Simple static method to obtain an instance factory given the name of the IFC implementation </summary>
        public static ModelFactory getModelFactory(String impl)
        {
            // Looks up Melvedex.Express.runtime.impl.<impl>.ModelFactoryImpl in this assembly,
            // e.g. impl localedm gives Melvedex.Express.runtime.impl.localedm.ModelFactoryImpl. It
            // returns null when no such type exists; otherwise it invokes that type's static
            // getInstance with no arguments.
            var type = typeof(ModelType).Assembly.GetType("Melvedex.Express.runtime.impl." + impl + ".ModelFactoryImpl");
            return type == null ? null : (ModelFactory)type.GetMethod("getInstance").Invoke(null, new object[] { });
        }

        /// <summary>
        /// Resolved once during static initialisation of ModelType; it stays null when no invalid
        /// implementation exists, which createDummy then reports.
        /// </summary>
        protected static ModelFactory mfInvalid = getModelFactory("invalid");

        /// <summary>
        /// Returns the immediate base class of the runtime type, e.g. Facade for an instance of
        /// class Impl : Facade, so it yields the facade only when an implementation derives
        /// directly from it.
        /// </summary>
        public Type getFacadeType() { return GetType().BaseType; }

        /// <summary> Simple factory method to create a model instance.  This instance is created "empty" of entities.
        /// An optional set of initialisation values may be defined - they must be defined in the exact order they
        /// occur in the supplied entity def - as defined by the EntityDef.getAllAttributeDefs() method
        /// </summary>
        public virtual Object create(Type type, object[] attributeValues = null)
        {
            // The base version ignores attributeValues and builds the object through a model of
            // the same facade obtained from the invalid factory.
            return createDummy(getFacadeType(), type);
        }

        /// <summary>
        /// A call with only a type binds to this overload rather than the optional-parameter one,
        /// and it forwards null values to the virtual create.
        /// </summary>
        public Object create(Type type) { return create(type, null); }

        public static Object createDummy(Type schemaType, Type type)
        {
            // Fails early, naming the requested type, when no invalid factory was found.
            if (mfInvalid == null) throw new Exception("Dummy implementation not loaded. Type = " + type);
            return mfInvalid.getModelInstance(schemaType, null).create(type);
        }

        public T create<T>() { return (T) create(typeof(T)); }

        /// <summary>
        /// The base model keeps no key index, so every lookup returns null.
        /// </summary>
        public virtual EntityType findInstanceByKey(Object key) { return null; }

        public interface OnEntityCreate
        {
            void entityCreated(Type schemaType, Type instanceType, EntityType instance);
        }

        public virtual void setOption(String name, object value) { }

        public virtual object getOption(String name) { return null; }

        protected virtual CreateElementDelegate getCreateElementDelegate() { return null; }

        public virtual EntityType Import(EntityType sourceInstance)
        {
            // Single-instance copies never run concurrently.
            return new Copying(this, false, getCreateElementDelegate()).Copy(sourceInstance);
        }

        public virtual int Import(ModelType sourceModel)
        {
            // Copies concurrently only when both this model and the source model allow it.
            return new Copying(this, allowsConcurrency() && sourceModel.allowsConcurrency(), getCreateElementDelegate()).Copy(sourceModel);
        }

        private int ImportXML(XmlReader xmlReader)
        {
            return new IsoP28XmlDeserializer(this, allowsConcurrency(), getCreateElementDelegate()).deserialize(xmlReader);
        }

        private void ExportXML(XmlWriter xmlWriter)
        {
            new IsoP28XmlSerializer(this, allowsConcurrency()).serialize(xmlWriter);
        }

        public virtual int ImportXML(String fileName, bool zipped, bool rawCompressed)
        {
            // The using block closes the file stream after reading, whether parsing succeeds or
            // throws; zipped and rawCompressed are passed through to the stream wrapper.
            using (IfcStreamReader stream = new IfcStreamReader(fileName, zipped, rawCompressed))
            {
                return ImportXML(XmlReader.Create(stream));
            }
        }

        public virtual void ExportXML(String fileName, bool zipped, bool rawCompressed)
        {
            using (IfcStreamWriter stream = new IfcStreamWriter(fileName, zipped, rawCompressed)) {
                // Output is indented with one tab per level.
                System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "\t";
                ExportXML(XmlWriter.Create(stream,settings ));
            }
        }

        private int ImportSTEP(Stream stepReader)
         {
             return new IsoP21STEPDeserializer(this, allowsConcurrency(), getCreateElementDelegate()).deserialize(stepReader);
         }

        private void ExportSTEP(Stream stepWriter)
        {
            new IsoP21STEPSerializer(this, allowsConcurrency()).serialize(stepWriter);
        }

        public virtual int ImportSTEP(String fileName, bool zipped, bool rawCompressed)
        {
            // Opened the same way as for XML, with the stream handed straight to the STEP
            // deserializer and closed by the using block.
            using (IfcStreamReader stream = new IfcStreamReader(fileName, zipped, rawCompressed))
            {
                return ImportSTEP(stream);
            }
        }

        public virtual void ExportSTEP(String fileName, bool zipped, bool rawCompressed)
        {
            using (IfcStreamWriter stream = new IfcStreamWriter(fileName, zipped, rawCompressed))
            {
                ExportSTEP(stream);
            }
        }

        public virtual ValidationResult Validate(EntityType singleInstance, bool detailedResult)
        {
            // Validates one instance, forwarding detailedResult to Validation.
            return new Validation(this, detailedResult, allowsConcurrency()).validate(singleInstance);
        }

        public virtual ValidationResult Validate(bool detailedResult)
        {
            return new Validation(this, detailedResult, allowsConcurrency()).validate();
        }

        /// <summary>
        /// Coordinates one process-wide transaction over several models. The static currTransaction
        /// allows only one to be open at a time, and instances come only from startTransaction
        /// because the constructor is protected.
        /// </summary>
        public class Transaction
        {
            private ModelType[] models;
            /// <summary>
            /// Groups models by the ITransaction object that their getTransactionImpl returns, so
            /// each implementation receives all of its models in one call.
            /// </summary>
            private IDictionary<ModelType.ITransaction, IList<ModelType>> trans = new Dictionary<ModelType.ITransaction, IList<ModelType>>();
            
            protected Transaction(ModelType[] models)
            {
                this.models = models;
                ModelType.ITransaction imt;
                foreach (ModelType model in models)
                {
                    imt = model.getTransactionImpl();
                    if (!trans.ContainsKey(imt)) trans.Add(imt, new List<ModelType>());
                    trans[imt].Add(model);
                }
                // start runs for every group inside the constructor, so the transaction is already
                // begun when startTransaction returns; if any start throws, currTransaction is
                // never assigned.
                foreach (ModelType.ITransaction imt1 in trans.Keys) imt1.start(trans[imt1]);
            }

            private static Transaction currTransaction;

            public static Transaction startTransaction(ModelType[] models)
            {
                // A second call before commit or rollback throws.
                if (currTransaction != null) throw new Exception("Already started");
                return currTransaction = new Transaction(models);
            }

            public void commitTransaction()
            {
                // Checks the static current transaction, not whether this instance is the one that
                // is open.
                if (currTransaction == null) throw new Exception("Not started");

                // Every group prepares before any group commits, so a failing prepare stops before
                // anything is committed. An exception from prepare or commit leaves
                // currTransaction set, so rollbackTransaction can still run.
                foreach (ModelType.ITransaction imt in trans.Keys) imt.prepare(trans[imt]);
                foreach (ModelType.ITransaction imt in trans.Keys) imt.commit(trans[imt]);

                currTransaction = null;
            }

            public void rollbackTransaction()
            {
                if (currTransaction == null) throw new Exception("Not started");

                // Rollback is attempted on every group even when some fail; currTransaction is
                // cleared, and only the first collected exception is then rethrown.
                List<Exception> errors = new List<Exception>();

                foreach (ModelType.ITransaction imt in trans.Keys)
                {
                    try
                    {
                        imt.rollback(trans[imt]);
                    }
                    catch (Exception e) { errors.Add(e); }
                }
                currTransaction = null;
                if (errors.Count > 0) throw errors[0];
            }
        }

        public interface ITransaction
        {
            /// <summary>
            /// Called with the group of models sharing this implementation: start first, then
            /// prepare and commit, or rollback.
            /// </summary>
            void start(System.Collections.Generic.IList<ModelType> models);
            void prepare(System.Collections.Generic.IList<ModelType> models);
            void commit(System.Collections.Generic.IList<ModelType> models);
            void rollback(System.Collections.Generic.IList<ModelType> models);
        }

        protected ModelType()
        { }

        public abstract void delete(EntityType inst);

        public abstract void deleteAll();

        public abstract IEnumerable<T> selectInstances<T>(bool subTypes = true) where T : EntityType;

        protected abstract Object selectInstancesByHashAttribute(Type type, String attrName, object value);

        protected abstract ModelType.ITransaction getTransactionImpl();

        /// <summary>
        /// Defaults to false, which makes every import, export and validation above run without
        /// concurrency unless a subclass overrides it.
        /// </summary>
        protected virtual bool allowsConcurrency() { return false;  }
    }
}
