/*
 * Registers an MNG file type with Paint.NET that loads each decoded frame as a bitmap layer and
 * saves each layer as a frame. Loading reads the whole stream under a size cap, hands the bytes to
 * MngCodec.Decode, and copies each frame's RGBA into a new BGRA layer named after its delay.
 * Saving reads four save options and renders every layer alone to full-canvas RGBA. It takes each
 * layer's delay and disposal from its name through LayerTiming.Read, composites combined frames
 * with the previous output, and passes the frames to MngCodec.Encode. Codec errors surface as the
 * format or data exceptions that the host reports.
 */
using PaintDotNet;
using PaintDotNet.FileTypes;
using PaintDotNet.Imaging;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using System;
using System.Collections.Generic;

namespace DalraTec.Mng.PdnPlugin;

// Creates the file type.
public sealed class MngFileTypeFactory : IFileTypeFactory
{
    public IFileType[] CreateFileTypes(IFileTypeHost host) => [new MngFileType(host)];
}

// What shows up in Paint.NET's About dialog.
public sealed class MngPluginInfo : IPluginSupportInfo
{
    public string DisplayName => "MNG Format";
    public string Author => "galmevan.codes";
    public string Copyright => "Copyright (c) 2026 galmevan.codes. MIT license.";
    public Version Version => typeof(MngPluginInfo).Assembly.GetName().Version ?? new Version(1, 0);
    public Uri WebsiteUri => new("https://galmevan.example/downloads/paintdotnet-mng-plugin");
}

// The per-layer disposal a saved file declares; the default is `Replace`.
public enum Disposal
{
    /// <summary>
    /// Replace stores a layer as it is drawn; Combine stores it composited with the previously
    /// saved frame.
    /// </summary>
    Replace,
    Combine,
}

[PluginSupportInfo<MngPluginInfo>]
public sealed partial class MngFileType : PropertyBasedFileType
{
    protected override PropertyBasedFileTypeLoader OnCreatePropertyBasedLoader() => new Loader(this);

    protected override PropertyBasedFileTypeSaver OnCreatePropertyBasedSaver() => new Saver(this);

    // Caps the input so a malformed or malicious file cannot exhaust memory.
    private const long MaxFile = 64L * 1024 * 1024;

    /// <summary>
    /// Returns the rest of the stream as one array and rejects anything over MaxFile, either up
    /// front when the stream can report its length, or as soon as the running total would pass the
    /// cap.
    /// </summary>
    private static byte[] ReadAll(System.IO.Stream input)
    {
        if (input.CanSeek && input.Length - input.Position > MaxFile)
        {
            throw new System.FormatException("This MNG file is too big to open.");
        }

        using var mem = new System.IO.MemoryStream();
        var buf = new byte[1024 * 80];
        int n;
        while ((n = input.Read(buf, 0, buf.Length)) > 0)
        {
            if (mem.Length + n > MaxFile)
            {
                throw new System.FormatException("This MNG file is too big to open.");
            }

            mem.Write(buf, 0, n);
        }

        return mem.ToArray();
    }

    private sealed class Loader(PropertyBasedFileType fileType) : PropertyBasedFileTypeLoader(fileType)
    {
        /// <summary>
        /// Layer i+1 holds frame i; a failure disposes the half-built layer and then the document,
        /// so a failed load returns no partial document.
        /// </summary>
        protected override IFileTypeDocument OnLoad(IPropertyBasedFileTypeLoadContext context)
        {
            MngImage image;
            try
            {
                image = MngCodec.Decode(ReadAll(context.Input));
            }
            catch (MngException ex)
            {
                // Only MngException is rewrapped here; the size-cap FormatException from ReadAll
                // and any other exception pass through unchanged.
                throw new System.FormatException("Could not open this MNG file: " + ex.Message + ".", ex);
            }

            int w = image.Width, h = image.Height;
            IFileTypeDocument<ColorBgra32> doc = context.Factory.CreateDocumentBgra32(w, h);
            try
            {
                for (int i = 0; i < image.Frames.Count; i++)
                {
                    MngFrame f = image.Frames[i];
                    IFileTypeBitmapLayer<ColorBgra32> layer = doc.CreateBitmapLayer();
                    try
                    {
                        // For example, frame index 0 at 250 ms becomes `Frame 1 // 250 ms`, which
                        // LayerTiming.Read turns back into 250 on save.
                        layer.Name = LayerTiming.Name(i + 1, f.Ms);
                        // Only the first layer is shown, so the canvas displays frame 1 rather
                        // than every frame stacked.
                        layer.Visible = i == 0;
                        using (var sink = layer.GetBitmap())
                        using (var lk = sink.Lock(new RectInt32(0, 0, w, h), BitmapLockOptions.Write))
                        {
                            // Frame pixels are row-major straight RGBA, four bytes per pixel with
                            // no row padding, while rows of the locked buffer lie BufferStride
                            // bytes apart; each pixel's bytes are reordered into ColorBgra32.
                            byte[] px = f.Rgba;
                            for (int y = 0; y < h; y++)
                            {
                                unsafe
                                {
                                    var row = (ColorBgra32*)((nint)lk.Buffer + (nint)y * lk.BufferStride);
                                    int si = y * w * 4;
                                    for (int x = 0; x < w; x++)
                                    {
                                        row[x] = new ColorBgra32(px[si + 2], px[si + 1], px[si], px[si + 3]);
                                        si += 4;
                                    }
                                }
                            }
                        }

                        doc.Layers.Add(layer);
                    }
                    catch
                    {
                        layer.Dispose();
                        throw;
                    }
                }

                return doc;
            }
            catch
            {
                doc.Dispose();
                throw;
            }
        }
    }

    private sealed class Saver : PropertyBasedFileTypeSaver
    {
        private const string DelayName = "DefaultDelay";
        private const string ForceDelayName = "ForceDelay";
        private const string DisposalName = "DefaultDisposal";
        private const string ForceDisposalName = "ForceDisposal";

        public Saver(PropertyBasedFileType fileType) : base(fileType) { }

        /// <summary>
        /// The default delay is limited to 1 through 60000 ms, and the default disposal is Replace.
        /// </summary>
        protected override PropertyCollection OnCreateDefaultSaveProperties() => new([
            new Int32Property(DelayName, LayerTiming.DefaultMs, 1, 60000),
            new BooleanProperty(ForceDelayName, false),
            StaticListChoiceProperty.CreateForEnum(DisposalName, Disposal.Replace),
            new BooleanProperty(ForceDisposalName, false),
        ]);

        protected override ControlInfo OnCreateSaveOptionsUI(PropertyCollection properties)
        {
            ControlInfo ui = CreateDefaultSaveOptionsUI(properties);
            ui.SetPropertyControlValue(DelayName, ControlInfoPropertyNames.DisplayName,
                "Delay between frames where unspecified (ms)");
            // A blank display name leaves each checkbox labelled only by its description.
            ui.SetPropertyControlValue(ForceDelayName, ControlInfoPropertyNames.DisplayName, string.Empty);
            ui.SetPropertyControlValue(ForceDelayName, ControlInfoPropertyNames.Description,
                "Use delay entered above for all frames");
            ui.SetPropertyControlValue(DisposalName, ControlInfoPropertyNames.DisplayName,
                "Frame disposal where unspecified");
            // The lookup can return null, and in that case the choices keep their plain enum
            // names.
            PropertyControlInfo? disposal = ui.FindControlForPropertyName(DisposalName);
            if (disposal is not null)
            {
                disposal.SetValueDisplayName(Disposal.Replace, "One frame per layer (replace)");
                disposal.SetValueDisplayName(Disposal.Combine, "Cumulative layers (combine)");
            }

            ui.SetPropertyControlValue(ForceDisposalName, ControlInfoPropertyNames.DisplayName, string.Empty);
            ui.SetPropertyControlValue(ForceDisposalName, ControlInfoPropertyNames.Description,
                "Use disposal entered above for all frames");
            return ui;
        }

        protected override void OnSave(IPropertyBasedFileTypeSaveContext context)
        {
            IPropertyBasedFileTypeSaveOptions options = context.Options;
            // Options are read once up front, and Get throws if the host's collection lacks one.
            long defaultDelay = Get<Int32Property>(options, DelayName).Value;
            bool forceDelay = Get<BooleanProperty>(options, ForceDelayName).Value;
            bool defaultCombine = Choice(Get<StaticListChoiceProperty>(options, DisposalName).Value) == Disposal.Combine;
            bool forceCombine = Get<BooleanProperty>(options, ForceDisposalName).Value;

            IReadOnlyFileTypeDocument document = context.Document;
            var canvas = document.Size;
            int w = canvas.Width, h = canvas.Height;
            IReadOnlyFileTypeLayerList layers = document.Layers;

            byte[] file;
            try
            {
                // The limits check runs before any layer is rendered, so a throw there costs no
                // rendering work.
                MngCodec.SaveLimits(w, h, layers.Count);
                var frames = new List<MngFrame>(layers.Count);
                // drawn holds the previous frame as finally stored, including its own compositing,
                // so a run of combine layers builds up; it is null for the bottom layer, which is
                // therefore never composited.
                byte[]? drawn = null;
                for (int i = 0; i < layers.Count; i++)
                {
                    IReadOnlyFileTypeLayer layer = layers[i];
                    byte[] full = Render(document, layer, w, h);
                    (long ms, bool combine) = LayerTiming.Read(layer.Name, defaultDelay, defaultCombine, forceDelay, forceCombine);
                    // For example, with two layers, defaults of 100 ms and Replace, and a top
                    // layer named `Sky // 40 ms combine`, frame 2 is that layer composited with
                    // frame 1 by MngCodec.Over and lasts 40 ms.
                    if (combine && drawn is not null)
                    {
                        full = MngCodec.Over(drawn, full);
                    }

                    frames.Add(new MngFrame(full, ms));
                    drawn = full;
                    // Rendering reports 0 to 50 percent, one step per layer, and encoding reports
                    // the remaining 50 to 100; with 4 layers, the second finished layer reports
                    // 25.
                    context.ProgressCallback?.Invoke(this, new ProgressEventArgs(50.0 * (i + 1) / layers.Count));
                }

                file = MngCodec.Encode(w, h, frames, f => context.ProgressCallback?.Invoke(this, new ProgressEventArgs(50.0 + 50.0 * f / frames.Count)));
            }
            catch (MngException ex)
            {
                // Codec failures, including the size check in Render, become InvalidDataException
                // carrying the codec's message.
                throw new System.IO.InvalidDataException("Could not save as MNG: " + ex.Message + ".", ex);
            }

            // This method writes nothing to Output until the whole file has been encoded.
            context.Output.Write(file, 0, file.Length);
            context.ProgressCallback?.Invoke(this, new ProgressEventArgs(100.0));
        }

        // The chosen disposal, however the UI hands it back: the strongly
        // typed enum normally, but the configured old value or its
        // serialised name otherwise.
        private static Disposal Choice(object? value) =>
            value is Disposal d ? d
            : Enum.TryParse(value?.ToString(), ignoreCase: true, out Disposal parsed) ? parsed
            : Disposal.Replace;

        /// <summary>
        /// Throws instead of returning null, so a missing or mistyped option fails with its name.
        /// </summary>
        private static T Get<T>(IPropertyBasedFileTypeSaveOptions options, string name) where T : Property
        {
            T? property = options.GetProperty<T>(name);
            if (property is null)
            {
                throw new InvalidOperationException("the save option " + name + " is missing");
            }

            return property;
        }

        // A layer's pixels as one complete w by h frame of straight RGBA,
        // leaving the layer itself untouched. The color context is read off
        // the document that owns the layer. The render puts the layer on a
        // transparent document of the same canvas, so changing its
        // visibility, blend mode or opacity cannot write anything back: every
        // one of those is read from the original and applied only to the copy.
        private static unsafe byte[] Render(IReadOnlyFileTypeDocument document, IReadOnlyFileTypeLayer layer,
            int W, int H)
        {
            // Layers must match the canvas exactly, because the copy below locks and fills a full
            // W by H rectangle.
            if (layer.Size.Width != W || layer.Size.Height != H)
            {
                throw new MngException("a layer is not the size of the image");
            }

            // The temporary document takes the layer's own pixel format, so the raw CopyPixels
            // below writes bytes in the layout the copy expects.
            var format = layer.PixelFormat;
            using IFileTypeDocument temp = document.Factory.CreateDocument(new SizeInt32(W, H), ref format);
            IColorContext? colorContext = document.GetColorContext();
            if (colorContext is not null)
            {
                temp.SetColorContext(colorContext);
            }

            IFileTypeBitmapLayer copy = temp.CreateBitmapLayer();
            try
            {
                using (IFileTypeBitmapSource source = layer.GetBitmap())
                using (IFileTypeBitmapSink sink = copy.GetBitmap())
                using (IFileTypeBitmapLock lk = sink.Lock(new RectInt32(0, 0, W, H), BitmapLockOptions.Write))
                {
                    RectInt32? none = null;
                    // checked makes a buffer size beyond the uint range throw OverflowException
                    // instead of wrapping.
                    source.CopyPixels(lk.Buffer, lk.BufferStride, checked((uint)lk.BufferSize), ref none);
                }

                // Opacity and blend mode carry over, but the copy is always made visible, so
                // hidden layers are still saved as frames.
                copy.Opacity = layer.Opacity;
                copy.BlendMode = layer.BlendMode;
                copy.Visible = true;
                temp.Layers.Add(copy);
            }
            catch
            {
                copy.Dispose();
                throw;
            }

            // The size is computed in long so the product cannot overflow int; the output is
            // row-major straight RGBA, the same layout the loader reads from a frame.
            var rgba = new byte[(long)W * H * 4];
            // Compositing the one-layer temporary document applies the copied opacity and blend
            // mode over transparency.
            using (var composite = temp.GetCompositeBitmapBgra32())
            using (var lk = composite.Lock())
            {
                for (int y = 0; y < H; y++)
                {
                    var row = (ColorBgra32*)((nint)lk.Buffer + (nint)y * lk.BufferStride);
                    int di = y * W * 4;
                    for (int x = 0; x < W; x++)
                    {
                        ColorBgra32 p = row[x];
                        rgba[di] = p.R;
                        rgba[di + 1] = p.G;
                        rgba[di + 2] = p.B;
                        rgba[di + 3] = p.A;
                        di += 4;
                    }
                }
            }

            return rgba;
        }
    }
}
