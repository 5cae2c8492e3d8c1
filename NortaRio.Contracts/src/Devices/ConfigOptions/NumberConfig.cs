/*
 * Describes a numeric setting with bounds, a step, display decimals, a unit and labelled shortcut
 * values, and each setter returns the same instance so calls can chain. Text input is parsed with
 * the invariant culture and NumberStyles.Float, so "1.5" sets 1.5, while "1,5" fails to parse and
 * leaves Value unchanged. A parsed number is stored as it is, without reference to Min or Max.
 */
using System.Globalization;

namespace NortaRio.Contracts.Devices.ConfigOptions;

public class NumberConfig(string key, string name, string description = "", double value = 0d) : ConfigBase<double>(key, name, description, value)
{
    public double Min { get; set; }
    public double Max { get; set; } = double.MaxValue;
    public double Increment { get; set; } = 1;
    public int Decimals { get; set; }
    public string Unit { get; set; } = "";
    public List<NumberShortcut> Shortcuts { get; set; } = [];

    public NumberConfig SetMin(double min) { Min = min; return this; }
    public NumberConfig SetMax(double max) { Max = max; return this; }
    public NumberConfig SetIncrement(double increment) { Increment = increment; return this; }
    public NumberConfig SetDecimals(int decimals) { Decimals = decimals; return this; }
    public NumberConfig SetUnit(string unit) { Unit = unit; return this; }
    public NumberConfig AddShortcut(string label, Func<double> value) { Shortcuts.Add(new NumberShortcut(label, value)); return this; }

    public override void SetValueFromStr(string value)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            Value = v;
    }

    /// <summary>
    /// The clone gets a new shortcut list, but the list holds the same NumberShortcut objects, so
    /// clone and source share their value functions.
    /// </summary>
    public override NumberConfig Clone()
    {
        return new NumberConfig(Key, Name, Description, Value)
        {
            Min = Min,
            Max = Max,
            Increment = Increment,
            Decimals = Decimals,
            Unit = Unit,
            Shortcuts = Shortcuts.ToList()
        };
    }
}

public class NumberShortcut(string label, Func<double> value)
{
    public string Label { get; } = label;
    public Func<double> Value { get; } = value;
}
