/*
 * A stand-in for Paint.NET's plug-in API (namespace PaintDotNet), written from the plug-in's
 * callers: the About details, the attribute that names them, progress and blend modes.
 */
using System;

namespace PaintDotNet;

// What a host shows of a plug-in in its About dialog.
public interface IPluginSupportInfo
{
    string DisplayName { get; }

    string Author { get; }

    string Copyright { get; }

    Version Version { get; }

    Uri WebsiteUri { get; }
}

// Names the IPluginSupportInfo class of a plug-in; a host finds it by this base and creates it.
[AttributeUsage(AttributeTargets.Class)]
public abstract class PluginSupportInfoAttribute : Attribute
{
    public abstract IPluginSupportInfo CreateInfo();
}

public sealed class PluginSupportInfoAttribute<T> : PluginSupportInfoAttribute
    where T : IPluginSupportInfo, new()
{
    public override IPluginSupportInfo CreateInfo() => new T();
}

// How far an operation has come, from 0 to 100.
public sealed class ProgressEventArgs(double percent) : EventArgs
{
    public double Percent { get; } = percent;
}

// How a layer is drawn over those below it; the stand-in draws every layer normally.
public enum LayerBlendMode
{
    Normal,
}
