/*
 * Maps each named item of a schema to an object-oriented type. Select types become interfaces, and
 * every other handled kind, entities included, becomes a concrete class. Each new type goes to
 * AddNt2ni, is stored in the module's name map under the item's name and is then handed to
 * AddNi2nt, all in one pass over the schema's named items.
 */
using Melvedex.Express.express.model;
using Melvedex.Express.oo.model;

namespace Melvedex.Express.oo.classbased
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
                // nt stays null when the NIType matches no case, and that null is still stored and
                // passed to AddNi2nt below.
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
                    // Entities get plain CLASS kind here rather than ABSTRACT.
                    case NIType.Entity:
                        AddNt2ni(nt = new IfaceOrCls(itemName, IfaceOrCls.CLASS), ni);
                        break;
                }
                // The map is overwritten if two items share a name.
                module.typesByName[itemName] = nt;
                AddNi2nt(ni, nt);
            }
        }
    }
}
