/*
 * Maps each named item of a schema to an object-oriented type. Entities become abstract types,
 * select types become interfaces, and primitive, enumeration, aggregate and entity-based defined
 * types become classes. Each item passes through one switch on its NIType. The resulting type goes
 * to AddNt2ni, is stored in the module's name map under the item's name, and is then passed to
 * AddNi2nt.
 */
using Melvedex.Express.express.model;
using Melvedex.Express.oo.model;

namespace Melvedex.Express.oo.abstractbased
{
    public class Generator : Melvedex.Express.oo.ifacebased.Generator
    {
        public Generator(Schema schema) : base(schema)
        {
        }

        protected internal override void TranslateNames()
        {
            foreach (string name in schema.namedItems.Keys)
            {
                NamedItem ni = schema.namedItems[name];
                NamedType nt = null;
                string itemName = ni.name;
                switch (ni.GetNIType())
                {
                    case NIType.DefTypePrimitive:
                    case NIType.DefTypeEnum:
                        AddNt2ni(nt = new IfaceOrCls(itemName, IfaceOrCls.CLASS), ni);
                        break;
                    case NIType.DefTypeAggr:
                    case NIType.DefTypeEntity:
                        AddNt2ni(nt = new IfaceOrCls(itemName, IfaceOrCls.CLASS), ni);
                        break;
                    case NIType.DefTypeSelect:
                        AddNt2ni(nt = new IfaceOrCls(itemName, IfaceOrCls.IFACE), ni);
                        break;
                    case NIType.Entity:
                        AddNt2ni(nt = new IfaceOrCls(itemName, IfaceOrCls.ABSTRACT), ni);
                        break;
                }
                // When the item's NIType matches no case, nt stays null, and that null is still
                // stored under the name and passed to AddNi2nt.
                module.typesByName[itemName] = nt;
                AddNi2nt(ni, nt);
            }
        }
    }
}
