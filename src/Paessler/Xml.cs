/*
 * Builds PRTG-style XML sensor output and writes it to standard output. Prtg collects Result
 * channels and prints either those results or an error flag, followed in both cases by its text.
 * PrtgMeta prints one item element per MetaItem, with child elements named by the property keys.
 * XElement escapes text, so values such as "Disk & <1>" survive into the XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Paessler.Xml
{
    public class Prtg
    {
        private readonly string text;
        private readonly bool error;

        public List<Result> Results { get; } = new List<Result>();

        public Prtg(string text) : this(text, false)
        {
        }

        public Prtg(string text, bool error)
        {
            this.text = text;
            this.error = error;
        }

        public void Print()
        {
            XElement root = new XElement("prtg");
            // In error mode any added Results are left out.
            if (error)
            {
                root.Add(new XElement("error", 1));
            }
            else
            {
                root.Add(Results.Select(r => r.toXml()));
            }
            root.Add(new XElement("text", text));
            Console.WriteLine(root);
        }
    }

    public class Result
    {
        private readonly int channel;
        private readonly string value;
        private readonly bool isFloat;

        public Result(int channel, long value)
        {
            this.channel = channel;
            // With the invariant culture, a number is written the same way whatever the process
            // culture is.
            this.value = value.ToString(CultureInfo.InvariantCulture);
        }

        public Result(int channel, double value)
        {
            this.channel = channel;
            // 25.5 becomes "25.5" even under de_DE, where the current culture would give "25,5".
            this.value = value.ToString(CultureInfo.InvariantCulture);
            isFloat = true;
        }

        internal XElement toXml()
        {
            XElement result = new XElement("result", new XElement("channel", channel), new XElement("value", value));
            if (isFloat)
            {
                // The float flag is set only through the double constructor, even when the value
                // is whole, such as 10.0.
                result.Add(new XElement("float", 1));
            }
            return result;
        }
    }

    public class PrtgMeta
    {
        public List<MetaItem> Items { get; } = new List<MetaItem>();

        public void Print()
        {
            Console.WriteLine(new XElement("prtg",
                Items.Select(item => new XElement("item", item.Properties.Select(p => new XElement(p.Key, p.Value))))));
        }
    }

    public class MetaItem
    {
        /// <summary>
        /// The insertion order of the properties sets the order of the child elements. Each key
        /// becomes an element name, so it must be a valid XML name.
        /// </summary>
        public OrderedDictionary<string, string> Properties { get; } = new OrderedDictionary<string, string>();
    }
}
