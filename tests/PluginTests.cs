/*
 * The plug-in's jobs through MngFileTypeFactory and the file type it gives, driven as a host
 * drives it through the stand-in of Paint.NET's plug-in API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using DalraTec.Mng.PdnPlugin;
using PaintDotNet;
using PaintDotNet.FileTypes;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using Xunit;

namespace DalraTec.Mng.Tests;

/// <summary>
/// Drives the MNG file type as a host would: it gets the single file type from the factory, then
/// loads encoded bytes into layered documents and saves layered documents back to bytes that are
/// decoded for checking. MngCodec builds the test input and reads the saved output, so both
/// directions are checked against the same codec. Two helpers move raw pixels in and out of layers:
/// frames go in and come out as RGBA, and layers hold BGRA. Save options are found by name and
/// changed between saves, which shows how each option changes the frames written.
/// </summary>
public class PluginTests
{
    private sealed class Host : IFileTypeHost;

    /// <summary>
    /// Single() fails the test unless the factory gives exactly one file type for the empty host.
    /// </summary>
    private readonly IFileType mng = new MngFileTypeFactory().CreateFileTypes(new Host()).Single();

    /// <summary>
    /// Locks the whole layer and copies BufferSize bytes, so a 2×1 layer yields 8 bytes in BGRA
    /// order.
    /// </summary>
    private static byte[] Pixels(IReadOnlyFileTypeLayer layer)
    {
        using IFileTypeBitmapSource bitmap = layer.GetBitmap();
        using IFileTypeBitmapLock lk = bitmap.Lock();
        var bgra = new byte[lk.BufferSize];
        Marshal.Copy(lk.Buffer, bgra, 0, bgra.Length);
        return bgra;
    }

    /// <summary>
    /// The caller must pass width × height × 4 BGRA bytes, since the lock covers the full document.
    /// The layer is returned so a test can then set Visible or Opacity.
    /// </summary>
    private static IFileTypeBitmapLayer Layer(IFileTypeDocument document, string name, params byte[] bgra)
    {
        IFileTypeBitmapLayer layer = document.CreateBitmapLayer();
        layer.Name = name;
        using (IFileTypeBitmapSink bitmap = layer.GetBitmap())
        using (IFileTypeBitmapLock lk = bitmap.Lock(new RectInt32(0, 0, document.Size.Width, document.Size.Height), default))
        {
            Marshal.Copy(bgra, 0, lk.Buffer, bgra.Length);
        }

        document.Layers.Add(layer);
        return layer;
    }

    /// <summary>
    /// A missing name makes the cast yield null; a property of another type throws
    /// InvalidCastException.
    /// </summary>
    private static T Option<T>(PropertyCollection options, string name) where T : Property =>
        (T)options.Find(p => p.Name == name)!;

    [Fact]
    public void RegistersTheMngFileType()
    {
        Assert.Equal(("MNG", ".mng"), (mng.Name, mng.Extensions.Single()));
        Assert.Equal(FileTypeFlags.SupportsLoading | FileTypeFlags.SupportsSaving | FileTypeFlags.SupportsLayers, mng.Flags);
        IPluginSupportInfo info = mng.GetType().GetCustomAttribute<PluginSupportInfoAttribute>()!.CreateInfo();
        Assert.Equal("MNG Format", info.DisplayName);
    }

    [Fact]
    public void OpensEachFrameAsALayer()
    {
        // Width 2, height 1, RGBA per frame. The last pixel of frame 2 is fully transparent.
        byte[] file = MngCodec.Encode(2, 1, [new MngFrame([1, 2, 3, 255, 4, 5, 6, 255], 70),
                                             new MngFrame([7, 8, 9, 255, 0, 0, 0, 0], 250)]);

        using IFileTypeDocument document = mng.Load(new MemoryStream(file));

        IReadOnlyFileTypeLayer[] layers = [document.Layers[0], document.Layers[1]];
        Assert.Equal(2, document.Layers.Count);
        // The delay comes back as part of each layer's name.
        Assert.Equal(new[] { "Frame 1 // 70 ms", "Frame 2 // 250 ms" }, layers.Select(l => l.Name));
        Assert.Equal(new[] { true, false }, layers.Select(l => l.Visible));
        // RGBA 1,2,3,255 reads as BGRA 3,2,1,255: red and blue swap places.
        Assert.Equal(new byte[] { 3, 2, 1, 255, 6, 5, 4, 255 }, Pixels(layers[0]));
        Assert.Equal(new byte[] { 9, 8, 7, 255, 0, 0, 0, 0 }, Pixels(layers[1]));
        Assert.StartsWith("Could not open this MNG file:",
            Assert.Throws<FormatException>(() => mng.Load(new MemoryStream([1, 2, 3]))).Message);
    }

    [Fact]
    public void SaveOptionsHaveTheirDefaultsAndLabels()
    {
        PropertyCollection options = mng.CreateDefaultSaveProperties();
        ControlInfo ui = mng.CreateSaveOptionsUI(options);

        Int32Property delay = Option<Int32Property>(options, "DefaultDelay");
        Assert.Equal((100, 1, 60000), (delay.Value, delay.MinValue, delay.MaxValue));
        Assert.Equal(Disposal.Replace, Option<StaticListChoiceProperty>(options, "DefaultDisposal").Value);
        // DisplayName and Description are joined by "|". The two checkboxes carry only a
        // description, and the other two controls carry only a display name.
        Assert.Equal(new[]
        {
            "Delay between frames where unspecified (ms)|", "|Use delay entered above for all frames",
            "Frame disposal where unspecified|", "|Use disposal entered above for all frames",
        }, ui.Controls.Select(c => c.DisplayName + "|" + c.Description));
        Assert.Equal(new[] { "One frame per layer (replace)", "Cumulative layers (combine)" },
            ui.FindControlForPropertyName("DefaultDisposal")!.ValueDisplayNames.Values);
    }

    [Fact]
    public void SavesLayersAsFramesUnderTheOptions()
    {
        using IFileTypeDocument document = new FileTypeDocumentFactory().CreateDocumentBgra32(2, 1);
        // The BGRA bytes 0,0,255,255 are opaque red. The name gives no delay or disposal, so the
        // defaults apply.
        Layer(document, "Ground", 0, 0, 255, 255, 0, 0, 255, 255).Visible = false;
        // The first pixel is transparent and the second is blue. The name sets a 60 ms delay and
        // combine.
        Layer(document, "Sky // 60 ms combine", 0, 0, 0, 0, 255, 0, 0, 255);
        Layer(document, "Sun // 300 ms", 0, 255, 0, 255, 0, 255, 0, 255).Opacity = 128;
        PropertyCollection options = mng.CreateDefaultSaveProperties();
        var progress = new List<double>();

        // Options are read on each call, so the changes made below apply to the second save.
        MngImage Save()
        {
            var output = new MemoryStream();
            mng.Save(document, options, output, (_, e) => progress.Add(e.Percent));
            return MngCodec.Decode(output.ToArray());
        }

        MngImage saved = Save();
        Assert.Equal(new long[] { 100, 60, 300 }, saved.Frames.Select(f => f.Ms));
        Assert.Equal(new byte[] { 255, 0, 0, 255, 255, 0, 0, 255 }, saved.Frames[0].Rgba);   // hidden, still saved
        // Combine composites over the previous frame even though Ground is hidden, so the
        // transparent pixel shows red.
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 255, 255 }, saved.Frames[1].Rgba);   // over the frame before
        // Replace keeps the layer alone, with opacity 128 becoming alpha 128.
        Assert.Equal(new byte[] { 0, 255, 0, 128, 0, 255, 0, 128 }, saved.Frames[2].Rgba);   // its opacity
        Assert.Equal(100.0, progress[^1]);

        Option<Int32Property>(options, "DefaultDelay").Value = 80;
        Option<BooleanProperty>(options, "ForceDelay").Value = true;
        Option<StaticListChoiceProperty>(options, "DefaultDisposal").Value = Disposal.Combine;
        Option<BooleanProperty>(options, "ForceDisposal").Value = true;
        saved = Save();
        Assert.Equal(new long[] { 80, 80, 80 }, saved.Frames.Select(f => f.Ms));
        // With combine forced, the green at 128/255 is blended over red to give 127,128,0 and over
        // blue to give 0,128,127.
        Assert.Equal(new byte[] { 127, 128, 0, 255, 0, 128, 127, 255 }, saved.Frames[2].Rgba);

        using IFileTypeDocument empty = new FileTypeDocumentFactory().CreateDocumentBgra32(2, 1);
        // A document with no layers cannot be saved. A null progress callback is accepted.
        Assert.StartsWith("Could not save as MNG:", Assert.Throws<InvalidDataException>(
            () => mng.Save(empty, options, new MemoryStream(), null)).Message);
    }
}
