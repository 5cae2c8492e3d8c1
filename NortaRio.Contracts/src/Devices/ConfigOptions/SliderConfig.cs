/*
 * Describes an integer setting with a minimum, a maximum and a display unit. The Set methods
 * return the same instance for chaining, and Clone copies every field.
 */
namespace NortaRio.Contracts.Devices.ConfigOptions
{
    public class SliderConfig : ConfigBase<int>
    {
        public int Min { get; set; }
        public int Max { get; set; }
        public string Unit { get; set; } = "";
        public SliderConfig(string key, string name, string description = "", int value = 0) : base(key, name, description, value)
        {
        }
        /// <summary>
        /// Min and Max both start at 0. No setter checks Value against them, or checks them against
        /// each other.
        /// </summary>
        public SliderConfig SetMin(int min)
        {
            Min = min;
            return this;
        }
        public SliderConfig SetMax(int max)
        {
            Max = max;
            return this;
        }
        public SliderConfig SetUnit(string unit)
        {
            Unit = unit;
            return this;
        }
        public override SliderConfig Clone()
        {
            return new SliderConfig(Key, Name, Description, Value)
            {
                Min = Min,
                Max = Max,
                Unit = Unit
            };
        }
    }
}
