/*
 * Adds an entity-creation listener to a model that fills the OwnerHistory property of each new
 * entity of the schema's IfcRoot facade type, only while that property is still null.
 * InstallForModel reads the model's "OnEntityCreate" listener list, drops one earlier instance of
 * this class, adds a new one bound to the given owner-history entity, and writes the list back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Melvedex.Express.runtime.basetypes;
using Melvedex.Express.runtime.attributes;

namespace Melvedex.Express.runtime.impl
{
    public class IfcOwnerHistoryAutoSetter : ModelType.OnEntityCreate
        {
            protected EntityType ownerHistoryInstance;
            protected Type ifcRootFacadeType;
            protected PropertyInfo propOwnerHistory;
            protected IfcOwnerHistoryAutoSetter(Type schemaFacadeType, EntityType ownerHistoryInstance)
            {
                this.ownerHistoryInstance = ownerHistoryInstance;
                // IfcRoot is found by name in the facade type's own namespace and assembly; if it
                // is absent, GetType returns null and the next line throws.
                this.ifcRootFacadeType = schemaFacadeType.Assembly.GetType(schemaFacadeType.Namespace + ".IfcRoot");
                this.propOwnerHistory = ifcRootFacadeType.GetProperty("OwnerHistory");
            }
            public virtual void entityCreated(Type schemaType, Type instanceType, EntityType instance)
            {
                // An owner history that was already set is never overwritten.
                if (ifcRootFacadeType.IsInstanceOfType(instance) && propOwnerHistory.GetValue(instance, null) == null)
                        propOwnerHistory.SetValue(instance, ownerHistoryInstance, null);
            }

            public static void InstallForModel(ModelType model, EntityType ownerHistoryInstance)
            {
                // A missing option yields a fresh list, which the setOption call at the end
                // stores.
                IList<ModelType.OnEntityCreate> entityCreateListeners = (IList<ModelType.OnEntityCreate>)model.getOption("OnEntityCreate");
                if (entityCreateListeners == null)
                    entityCreateListeners = new List<ModelType.OnEntityCreate>();
                foreach (ModelType.OnEntityCreate ls in entityCreateListeners)
                    if (ls is IfcOwnerHistoryAutoSetter)
                    {
                        // Breaking right after Remove keeps the foreach from going on with a
                        // changed list.
                        entityCreateListeners.Remove(ls); //only one instance of this
                        break;
                    }
                entityCreateListeners.Add(new IfcOwnerHistoryAutoSetter(model.getFacadeType(), ownerHistoryInstance));
                model.setOption("OnEntityCreate", entityCreateListeners);
            }
        }//class 
}//namespace 
