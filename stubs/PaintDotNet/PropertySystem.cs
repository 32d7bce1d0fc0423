/*
 * A stand-in for Paint.NET's plug-in API (namespace PaintDotNet.PropertySystem): named option
 * values that a file type declares and a host sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PaintDotNet.PropertySystem;

public abstract class Property(string name)
{
    public string Name { get; } = name;
}

public sealed class PropertyCollection(IEnumerable<Property> properties) : List<Property>(properties);

// An integer that refuses any value outside its minimum and maximum.
public sealed class Int32Property : Property
{
    public Int32Property(string name, int defaultValue, int minValue, int maxValue) : base(name)
    {
        (MinValue, MaxValue) = (minValue, maxValue);
        Value = defaultValue;
    }

    public int MinValue { get; }

    public int MaxValue { get; }

    public int Value
    {
        get;
        set => field = value >= MinValue && value <= MaxValue ? value
            : throw new ArgumentOutOfRangeException(nameof(value), $"{Name} must be from {MinValue} to {MaxValue}");
    }
}

public sealed class BooleanProperty(string name, bool defaultValue) : Property(name)
{
    public bool Value { get; set; } = defaultValue;
}

// One value out of a fixed list of choices.
public sealed class StaticListChoiceProperty : Property
{
    private StaticListChoiceProperty(string name, object[] valueChoices, object defaultValue) : base(name)
    {
        ValueChoices = valueChoices;
        Value = defaultValue;
    }

    public object[] ValueChoices { get; }

    public object Value
    {
        get;
        set => field = Array.IndexOf(ValueChoices, value) >= 0 ? value
            : throw new ArgumentOutOfRangeException(nameof(value), $"{value} is not a choice of {Name}");
    }

    // Every member of the enum is a choice.
    public static StaticListChoiceProperty CreateForEnum<TEnum>(string name, TEnum defaultValue)
        where TEnum : struct, Enum => new(name, Enum.GetValues<TEnum>().Cast<object>().ToArray(), defaultValue);
}
