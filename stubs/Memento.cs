// Stand-in for the host's settings record (Rendario.Imaging.Memento) and its COM form
// (Rendario.Imaging.gen, a COM server here replaced by plain classes); no registry serves either.
using System;
using System.Collections.Generic;

namespace Rendario.Imaging
{
    /// <summary>None marks an item whose value is a nested MementoItemSection.</summary>
    public enum MementoItemUnit { None, Meter, Second, Volt, Ampere, Radian }

    public class MementoItem
    {
        public MementoItem(string name, MementoItemUnit unit, object value)
        {
            Name = name;
            Unit = unit;
            Value = value;
        }

        public string Name { get; private set; }
        public MementoItemUnit Unit { get; private set; }
        public object Value { get; private set; }
    }

    /// <summary>Items by name.</summary>
    public class MementoItemSection : Dictionary<string, MementoItem>
    {
    }

    public class Memento
    {
        public MementoItemSection Items { get; } = new MementoItemSection();
    }
}

namespace Rendario.Imaging.gen
{
    public enum enMementoItemUnit { None, Meter, Second, Volt, Ampere, Radian }

    public interface MementoItemCollection
    {
        void AddItem(string name, enMementoItemUnit unit, object value);
        void AddSection(string name, MementoItemCollection section);
    }

    /// <summary>Entries by name: their unit and value; a section has unit None.</summary>
    public class MementoItemCollectionClass : Dictionary<string, Tuple<enMementoItemUnit, object>>, MementoItemCollection
    {
        public void AddItem(string name, enMementoItemUnit unit, object value)
        {
            Add(name, Tuple.Create(unit, value));
        }

        public void AddSection(string name, MementoItemCollection section)
        {
            Add(name, Tuple.Create(enMementoItemUnit.None, (object)section));
        }
    }

    public interface IMemento
    {
        MementoItemCollection Items { get; }
    }

    public interface MementoFactory
    {
        IMemento CreateMemento(MementoItemCollection collection);
    }

    public class MementoFactoryClass : MementoFactory
    {
        private class ComMemento : IMemento
        {
            public MementoItemCollection Items { get; set; }
        }

        public IMemento CreateMemento(MementoItemCollection collection)
        {
            return new ComMemento { Items = collection };
        }
    }
}
