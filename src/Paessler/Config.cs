/*
 * Reads command-line options against a list of option definitions and reports the first fault
 * together with a usage listing. Callers register ConfigItem objects in Items, usually on the
 * shared Instance, before calling parseArguments. The parser matches each argument to "-" plus an
 * item's Key, sets flag items to true and hands the next argument to setValue for items that take
 * a value. After the arguments it checks required items. The caller then reads the values back by
 * Name through the indexer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Paessler.Config
{
    public class Config
    {
        public static Config Instance { get; } = new Config();

        public List<ConfigItem> Items { get; } = new List<ConfigItem>();

        // The value of the item with this name: null for an optional item that was not given.
        public object this[string name] => Items.First(item => item.Name == name).Value;

        public bool parseArguments(string[] args, out string errorMessage)
        {
            errorMessage = null;
            // The errorMessage test in the condition stops the walk at the first fault, so later
            // arguments are not examined.
            for (int i = 0; i < args.Length && errorMessage == null; ++i)
            {
                // The match is exact and case-sensitive, and the first item with that key wins.
                ConfigItem item = Items.FirstOrDefault(c => "-" + c.Key == args[i]);
                if (item == null)
                {
                    errorMessage = "Unknown option: " + args[i];
                }
                else if (!item.TakesValue)
                {
                    // A boxed true makes the flag non-null, so a required flag counts as given.
                    item.Value = true;
                }
                else if (i + 1 >= args.Length)
                {
                    errorMessage = "The option -" + item.Key + " needs a value";
                }
                else
                {
                    // ++i consumes the value so it is not read as an option: for "-act List", i
                    // moves from 0 to 1 here and the loop moves it to 2.
                    errorMessage = item.setValue(args[++i]);
                }
            }

            // Only the first missing required item in list order is reported, and only when no
            // earlier fault occurred.
            ConfigItem missing = Items.FirstOrDefault(c => c.Required && c.Value == null);
            if (errorMessage == null && missing != null)
            {
                errorMessage = "The required option -" + missing.Key + " is missing";
            }
            if (errorMessage == null)
            {
                return true;
            }

            // The result is the fault line, then "Options:", then one line per item such as "
            // -serv The Server, that is to be used (optional)".
            StringBuilder usage = new StringBuilder(errorMessage).AppendLine().AppendLine("Options:");
            foreach (ConfigItem c in Items)
            {
                usage.AppendLine(string.Format("  -{0} {1} ({2})", c.Key, c.Description, c.Required ? "required" : "optional"));
            }
            // TrimEnd removes the newline left by the last AppendLine.
            errorMessage = usage.ToString().TrimEnd();
            return false;
        }
    }

    public class ConfigItem
    {
        public string Name { get; }
        public string Key { get; }
        public string Description { get; }
        public bool Required { get; }
        public bool TakesValue { get; }
        public object Value { get; set; }

        public ConfigItem(string name, string key, string description, bool required, bool takesValue)
        {
            Name = name;
            Key = key;
            Description = description;
            Required = required;
            TakesValue = takesValue;
        }

        // Stores the text given after the option; returns the fault, or null when it is valid.
        public virtual string setValue(string text)
        {
            Value = text;
            return null;
        }
    }

    public class ConfigItemEnum<T> : ConfigItem where T : struct, Enum
    {
        public ConfigItemEnum(string name, string key, string description, bool required)
            : base(name, key, description, required, true)
        {
        }

        public override string setValue(string text)
        {
            // Matching against the names first means numeric text such as "1", which Enum.Parse
            // would accept, is rejected, and "getdata" resolves to the declared GetData.
            string member = Enum.GetNames<T>().FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
            if (member == null)
            {
                return string.Format("The value {0} of -{1} is not one of: {2}", text, Key, string.Join(", ", Enum.GetNames<T>()));
            }
            Value = Enum.Parse<T>(member);
            return null;
        }
    }
}
