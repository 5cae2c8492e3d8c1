/*
 * Wraps a true/false device setting. Clone builds a new instance from the key, name, description
 * and current value.
 */
namespace NortaRio.Contracts.Devices.ConfigOptions {
    public class BoolConfig : ConfigBase<bool>
    {
        public BoolConfig(string key, string name, string description = "", bool value = false) : base(key, name, description, value)
        {

        }

        public override BoolConfig Clone()
        {
            return new BoolConfig(Key, Name, Description, Value);
        }
    }
}
