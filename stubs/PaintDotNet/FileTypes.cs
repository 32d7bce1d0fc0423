/*
 * A stand-in for Paint.NET's plug-in API (namespace PaintDotNet.FileTypes): the file type that a
 * plug-in's factory gives, its loader and saver, and the calls by which a host drives them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.FileTypes;

// The program that loads a plug-in hands itself in as this.
public interface IFileTypeHost;

public interface IFileTypeFactory
{
    IFileType[] CreateFileTypes(IFileTypeHost host);
}

[Flags]
public enum FileTypeFlags
{
    None = 0,
    SupportsLoading = 1,
    SupportsSaving = 2,
    SupportsLayers = 4,
}

// What a host calls to open, set up and save a file of this type.
public interface IFileType
{
    string Name { get; }

    IReadOnlyList<string> Extensions { get; }

    FileTypeFlags Flags { get; }

    IFileTypeDocument Load(Stream input);

    PropertyCollection CreateDefaultSaveProperties();

    ControlInfo CreateSaveOptionsUI(PropertyCollection properties);

    void Save(IReadOnlyFileTypeDocument document, PropertyCollection options, Stream output,
        EventHandler<ProgressEventArgs>? progress);
}

public interface IPropertyBasedFileTypeLoadContext
{
    Stream Input { get; }

    FileTypeDocumentFactory Factory { get; }
}

public interface IPropertyBasedFileTypeSaveOptions
{
    // The option of that name and type, or null.
    T? GetProperty<T>(string name) where T : Property;
}

public interface IPropertyBasedFileTypeSaveContext
{
    IReadOnlyFileTypeDocument Document { get; }

    IPropertyBasedFileTypeSaveOptions Options { get; }

    Stream Output { get; }

    EventHandler<ProgressEventArgs>? ProgressCallback { get; }
}

// Runs the loader and saver that a file type creates, with contexts built from the host's call.
public abstract class PropertyBasedFileType(string name, FileTypeFlags flags, params string[] extensions) : IFileType
{
    public string Name => name;

    public IReadOnlyList<string> Extensions => extensions;

    public FileTypeFlags Flags => flags;

    protected abstract PropertyBasedFileTypeLoader OnCreatePropertyBasedLoader();

    protected abstract PropertyBasedFileTypeSaver OnCreatePropertyBasedSaver();

    public IFileTypeDocument Load(Stream input)
    {
        Require(FileTypeFlags.SupportsLoading, "opened");
        return OnCreatePropertyBasedLoader().Load(new LoadContext(input, new FileTypeDocumentFactory()));
    }

    public PropertyCollection CreateDefaultSaveProperties() => Saver().CreateDefaultSaveProperties();

    public ControlInfo CreateSaveOptionsUI(PropertyCollection properties) => Saver().CreateSaveOptionsUI(properties);

    public void Save(IReadOnlyFileTypeDocument document, PropertyCollection options, Stream output,
        EventHandler<ProgressEventArgs>? progress) =>
        Saver().Save(new SaveContext(document, options, output, progress));

    private PropertyBasedFileTypeSaver Saver()
    {
        Require(FileTypeFlags.SupportsSaving, "saved");
        return OnCreatePropertyBasedSaver();
    }

    private void Require(FileTypeFlags flag, string verb)
    {
        if (!flags.HasFlag(flag))
        {
            throw new NotSupportedException($"{name} files can't be {verb}");
        }
    }

    private sealed record LoadContext(Stream Input, FileTypeDocumentFactory Factory) : IPropertyBasedFileTypeLoadContext;

    private sealed record SaveContext(IReadOnlyFileTypeDocument Document, PropertyCollection Properties, Stream Output,
        EventHandler<ProgressEventArgs>? ProgressCallback) : IPropertyBasedFileTypeSaveContext, IPropertyBasedFileTypeSaveOptions
    {
        public IPropertyBasedFileTypeSaveOptions Options => this;

        public T? GetProperty<T>(string name) where T : Property => Properties.Find(p => p.Name == name) as T;
    }
}

public abstract class PropertyBasedFileTypeLoader(PropertyBasedFileType fileType)
{
    protected PropertyBasedFileType FileType { get; } = fileType;

    protected abstract IFileTypeDocument OnLoad(IPropertyBasedFileTypeLoadContext context);

    internal IFileTypeDocument Load(IPropertyBasedFileTypeLoadContext context) => OnLoad(context);
}

public abstract class PropertyBasedFileTypeSaver(PropertyBasedFileType fileType)
{
    protected PropertyBasedFileType FileType { get; } = fileType;

    protected abstract PropertyCollection OnCreateDefaultSaveProperties();

    protected virtual ControlInfo OnCreateSaveOptionsUI(PropertyCollection properties) =>
        CreateDefaultSaveOptionsUI(properties);

    protected abstract void OnSave(IPropertyBasedFileTypeSaveContext context);

    // One control a property, each labelled with its property's name.
    protected static ControlInfo CreateDefaultSaveOptionsUI(PropertyCollection properties) =>
        new(properties.ConvertAll(p => new PropertyControlInfo(p)));

    internal PropertyCollection CreateDefaultSaveProperties() => OnCreateDefaultSaveProperties();

    internal ControlInfo CreateSaveOptionsUI(PropertyCollection properties) => OnCreateSaveOptionsUI(properties);

    internal void Save(IPropertyBasedFileTypeSaveContext context) => OnSave(context);
}
