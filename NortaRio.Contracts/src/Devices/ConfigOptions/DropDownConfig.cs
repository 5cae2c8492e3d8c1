/*
 * Describes a choice setting that stores an int, paired with a list of named options. AddOption
 * returns the same instance, so options can be chained after the constructor. Clone deep-copies
 * the option list.
 */
using System.Collections.Generic;
using System.Linq;

namespace NortaRio.Contracts.Devices.ConfigOptions
{
    public class DropDownConfig : ConfigBase<int>
    {
        public List<DropDownConfigOption> Options { get; set; } = new List<DropDownConfigOption>();
        
        public DropDownConfig(string key, string name, string description = "", int value = 0) : base(key, name, description, value)
        {

        }
        /// <summary>
        /// Duplicate names or values are not rejected, and Value is never checked against the
        /// listed options.
        /// </summary>
        public DropDownConfig AddOption(string name, int value)
        {
            Options.Add(new DropDownConfigOption(name, value));
            return this;
        }
        public override DropDownConfig Clone()
        {
            // Each option is copied through the copy constructor, so editing a clone's options
            // leaves the source's list and entries untouched.
            return new DropDownConfig(Key, Name, Description, Value)
            {
                Options = Options.Select(item => new DropDownConfigOption(item)).ToList()
            };
        }
    }

    public class DropDownConfigOption
    {
        public string Name { get; set; }
        public int Value { get; set; }
        public DropDownConfigOption(string name, int value)
        {
            Name = name;
            Value = value;
        }
        public DropDownConfigOption(DropDownConfigOption other)
        {
            Name = other.Name;
            Value = other.Value;
        }
    }
}
