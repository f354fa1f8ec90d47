// A generator option: an id, a label, a default and the choices it may take.

using System.Collections.Generic;

namespace JalnoNor.TextureFactory
{
    public class TfOption
    {
        /// <summary>One choice: the value stored in settings and the label the dropdown shows.</summary>
        public class Item
        {
            public string value;
            public string label;
        }

        public string id;
        public string label;
        public string defaultValue;
        public List<Item> choices = new List<Item>();

        public TfOption(string id, string label, string defaultValue)
        {
            this.id = id;
            this.label = label;
            this.defaultValue = defaultValue;
        }

        /// <summary>Adds a choice and returns this option, so choices can be chained.</summary>
        public TfOption Choice(string value, string label)
        {
            choices.Add(new Item { value = value, label = label });
            return this;
        }
    }
}
