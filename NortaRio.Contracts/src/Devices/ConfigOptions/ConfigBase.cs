/*
 * Defines device settings addressed by a key. A non-generic base lets lists of mixed settings be
 * read, set, parsed and cloned as plain objects. The typed layer stores the value and implements
 * those calls with casts and string conversion.
 */
using System;

namespace NortaRio.Contracts.Devices.ConfigOptions
{
    public abstract class ConfigBase
    {
        /// <summary>
        /// This is the bit of data that identifies the field in the metadata
        /// </summary>
        public string Key { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";

        public ConfigBase(string key, string name, string description = "")
        {
            Key = key;
            Name = name;
            Description = description;
        }
        public abstract object GetValue();
        public abstract void SetValue(object value);
        public abstract void SetValueFromStr(string value);
        public abstract Type GetValueType();
        public abstract ConfigBase Clone();
    }

    public abstract class ConfigBase<T> : ConfigBase
    {
        public T Value { get; set; }
        public override object GetValue()
        {
            return Value;
        }
        public override void SetValue(object value)
        {
            // The unboxing cast throws when value is not exactly a T. No conversion is attempted
            // here, unlike SetValueFromStr.
            Value = (T)value;
        }
        public override Type GetValueType()
        {
            return typeof(T);
        }
        public ConfigBase(string key, string name, string description = "", T value = default(T)) : base(key, name, description)
        {
            Value = value;
        }
        public override void SetValueFromStr(string value)
        {
            try
            {
                // Convert.ChangeType parses with the current culture, so "42" gives 42 for an int
                // setting. Text that cannot be converted leaves Value as it was, because the catch
                // returns before any assignment.
                Value = (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return;
            }
        }
    }
}
