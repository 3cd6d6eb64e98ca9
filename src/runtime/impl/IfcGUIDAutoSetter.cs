/*
 * Gives newly created entities derived from IfcRoot a generated GlobalId when they have none. The
 * constructor resolves, by reflection in the namespace of the model's facade type, IfcRoot,
 * IfcGloballyUniqueId with its string constructor, and the GlobalId property. entityCreated then
 * uses them on each new instance. InstallForModel registers one setter in the model's
 * OnEntityCreate option list.
 */
using System;
using System.Collections.Generic;
using Melvedex.Express.runtime.basetypes;
using System.Reflection;

namespace Melvedex.Express.runtime.impl
{

    public class IfcGUIDAutoSetter : ModelType.OnEntityCreate
    {

        public virtual void entityCreated(Type schemaType, Type instanceType, EntityType instance)
        {
            // Entities not assignable to IfcRoot, and those whose GlobalId is already set, are
            // left untouched; otherwise the provider's string is wrapped in a new
            // IfcGloballyUniqueId and assigned.
            if (ifcRootFacadeType.IsInstanceOfType(instance))
            {
                if (propGlobalId.GetValue(instance,null) == null)
                    propGlobalId.SetValue(instance, IfcGloballyUniqueIdCI.Invoke(new Object[] { provider.generateUniqueGUID() }), null);
            }
        }

        protected GUIDProvider provider;
        protected Type ifcRootFacadeType;
        protected PropertyInfo propGlobalId;
        protected ConstructorInfo IfcGloballyUniqueIdCI;
        

        protected IfcGUIDAutoSetter(Type schemaFacadeType, GUIDProvider provider)
        {
            this.provider = provider;
            // Type names are built from the facade's namespace and looked up in the facade's
            // assembly, e.g. namespace N gives N.IfcRoot and N.IfcGloballyUniqueId.
            ifcRootFacadeType = schemaFacadeType.Assembly.GetType(schemaFacadeType.Namespace + ".IfcRoot");
            Type IfcGloballyUniqueIdFT = schemaFacadeType.Assembly.GetType(schemaFacadeType.Namespace + ".IfcGloballyUniqueId");
            IfcGloballyUniqueIdCI = IfcGloballyUniqueIdFT.GetConstructor(new System.Type[] { typeof(System.String) });
            propGlobalId = ifcRootFacadeType.GetProperty("GlobalId");
        }

        public static void InstallForModel(ModelType model, GUIDProvider provider = null)
        {
            // Uses a new IfcGUIDProvider when no provider is given.
            if (provider == null) provider = new IfcGUIDProvider();
            IList<ModelType.OnEntityCreate> onIfcCreates = (IList<ModelType.OnEntityCreate>)
                model.getOption(ModelType.Option_OnEntityCreate);
            if (onIfcCreates == null)
                onIfcCreates = new List<ModelType.OnEntityCreate>();
            foreach (ModelType.OnEntityCreate on in onIfcCreates)
            {
                // Removes at most one earlier setter, so a repeated install replaces it rather
                // than adding a second. The break also ends the loop right after the list being
                // enumerated is changed.
                if (on is IfcGUIDAutoSetter) { onIfcCreates.Remove(on); break; }
            }
            onIfcCreates.Add(new IfcGUIDAutoSetter(model.getFacadeType(), provider));
            // The list is written back because a fresh one was created when the option was unset.
            model.setOption(ModelType.Option_OnEntityCreate, onIfcCreates);
        }
    }
}
