/*
 * Converts a Rendario.Imaging.Memento into the COM memento from Rendario.Imaging.gen by copying
 * its items into a MementoItemCollection tree. Items whose unit is None are treated as nested
 * sections and copied recursively into their own collections. All other items keep their name and
 * value, and their unit is cast to the COM unit enum. The filled collection is then passed to a
 * MementoFactory, which builds the returned IMemento.
 */
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;
using Rendario.Imaging.gen;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class MementoConversions : IMementoConversions
    {
        public IMemento GetComMemento(Rendario.Imaging.Memento m)
        {
            MementoItemCollection coll = new MementoItemCollectionClass();

            foreach (MementoItem item in m.Items.Values)
            {
                // A unit of None marks a section, and its Value is cast to MementoItemSection; a
                // None item holding any other value type makes the cast throw.
                if (item.Unit == MementoItemUnit.None)
                {
                    MementoItemCollection collTmp = new MementoItemCollectionClass();
                    coll.AddSection(item.Name, this.CreateMementoCollectionForCom(collTmp, (MementoItemSection)item.Value));
                }
                else
                {
                    // The enum cast maps by underlying numeric value, so each MementoItemUnit
                    // member must share its number with the matching enMementoItemUnit member.
                    Rendario.Imaging.gen.enMementoItemUnit unit = (Rendario.Imaging.gen.enMementoItemUnit)item.Unit;
                    coll.AddItem(item.Name, unit, item.Value);
                }
            }

            MementoFactory factory = new MementoFactoryClass();
            IMemento comMem = factory.CreateMemento(coll);
            return comMem;
        }
        
        /// <summary>
        /// Fills the given empty collection from one section and returns it, recursing once per
        /// nesting level, so any section depth is kept.
        /// </summary>
        private MementoItemCollection CreateMementoCollectionForCom(MementoItemCollection coll, MementoItemSection mementoItems)
        {
            foreach (MementoItem item in mementoItems.Values)
            {
                if (item.Unit == MementoItemUnit.None)
                {
                    MementoItemCollection collTmp = new MementoItemCollectionClass();
                    coll.AddSection(item.Name, this.CreateMementoCollectionForCom(collTmp, (MementoItemSection)item.Value));
                }
                else
                {
                    Rendario.Imaging.gen.enMementoItemUnit unit = (Rendario.Imaging.gen.enMementoItemUnit)item.Unit;
                    coll.AddItem(item.Name, unit, item.Value);
                }
            }
            return coll;
        }
    }
}
