/*
 * A stand-in for Paint.NET's plug-in API (namespace PaintDotNet.IndirectUI): the labels of an
 * options dialog, one control per property, which a host draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.IndirectUI;

public enum ControlInfoPropertyNames
{
    DisplayName,
    Description,
}

// The control of one property: its label, its description and the labels of its choices.
public sealed class PropertyControlInfo(Property property)
{
    public Property Property { get; } = property;

    public string DisplayName { get; set; } = property.Name;

    public string Description { get; set; } = string.Empty;

    public Dictionary<object, string> ValueDisplayNames { get; } = [];

    public void SetValueDisplayName(object value, string displayName) => ValueDisplayNames[value] = displayName;
}

public sealed class ControlInfo(IEnumerable<PropertyControlInfo> controls)
{
    public IReadOnlyList<PropertyControlInfo> Controls { get; } = [.. controls];

    public PropertyControlInfo? FindControlForPropertyName(string name) =>
        Controls.FirstOrDefault(c => c.Property.Name == name);

    public void SetPropertyControlValue(string propertyName, ControlInfoPropertyNames what, string value)
    {
        PropertyControlInfo control = FindControlForPropertyName(propertyName)
            ?? throw new ArgumentException("no control for " + propertyName, nameof(propertyName));
        if (what == ControlInfoPropertyNames.DisplayName)
        {
            control.DisplayName = value;
        }
        else
        {
            control.Description = value;
        }
    }
}
