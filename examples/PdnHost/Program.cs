/*
 * An example host that does Paint.NET's part, through the stand-in of its plug-in API: it loads the
 * MNG plug-in through MngFileTypeFactory, shows its About details and save options, and opens and
 * saves MNG files from the command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DalraTec.Mng;
using DalraTec.Mng.PdnPlugin;
using PaintDotNet;
using PaintDotNet.FileTypes;
using PaintDotNet.Imaging;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;

// Printed to the error stream when no case of the switch below matches, printed again at the end
// of About, and used as the message when a save argument is neither a known option nor NAME=FILE.
const string Usage = "usage: PdnHost [open FILE.mng | save OUT.mng [--delay N] [--force-delay] "
    + "[--disposal replace|combine] [--force-disposal] NAME=FILE.png ...]";

// Single throws unless the factory gives exactly one file type. This runs before the try, so such
// an error is not reported by the catch below with exit code 1.
IFileType mng = new MngFileTypeFactory().CreateFileTypes(new Host()).Single();
try
{
    // List patterns pick the command. No arguments show About, and "open" takes exactly one path.
    // "save" needs an output and at least one later argument containing '=', so "save out.mng
    // --delay 40" prints the usage and returns 1.
    switch (args)
    {
        case []:
            About();
            break;
        case ["open", string path]:
            Open(path);
            break;
        case ["save", string output, .. string[] rest] when rest.Any(a => a.Contains('=')):
            Save(output, rest);
            break;
        default:
            Console.Error.WriteLine(Usage);
            return 1;
    }

    return 0;
}
catch (Exception e)
{
    // Any failure, whether from the codec, the arguments or the file system, prints only its
    // message and exits with 1.
    Console.Error.WriteLine(e.Message);
    return 1;
}

void About()
{
    // GetCustomAttribute matches the generic attribute through its abstract base, and CreateInfo
    // builds a fresh info object. If no such attribute is on the file type's class, the '!' gives
    // a NullReferenceException, which the catch reports.
    IPluginSupportInfo info = mng.GetType().GetCustomAttribute<PluginSupportInfoAttribute>()!.CreateInfo();
    Console.WriteLine($"{info.DisplayName} {info.Version}, by {info.Author}");
    Console.WriteLine(info.Copyright);
    Console.WriteLine(info.WebsiteUri);
    Console.WriteLine($"File type {mng.Name}: {string.Join(", ", mng.Extensions)}");
    Console.WriteLine("Save options:");
    foreach (PropertyControlInfo control in mng.CreateSaveOptionsUI(mng.CreateDefaultSaveProperties()).Controls)
    {
        // Uses the label registered with SetValueDisplayName, or falls back to the value's
        // ToString, so an enum member without a label prints its own name.
        string Label(object value) => control.ValueDisplayNames.GetValueOrDefault(value, value.ToString()!);
        // Property types other than these three show an empty value.
        object value = control.Property switch
        {
            Int32Property number => number.Value,
            BooleanProperty check => check.Value,
            StaticListChoiceProperty choice => Label(choice.Value),
            _ => "",
        };
        // Falls back to the description when the plug-in set the display name to an empty string.
        Console.WriteLine($"  {(control.DisplayName.Length > 0 ? control.DisplayName : control.Description)}: {value}");
        if (control.Property is StaticListChoiceProperty list)
        {
            foreach (object choice in list.ValueChoices)
            {
                Console.WriteLine($"    - {Label(choice)}");
            }
        }
    }

    Console.WriteLine(Usage);
}

void Open(string path)
{
    using FileStream input = File.OpenRead(path);
    using IFileTypeDocument document = mng.Load(input);
    for (int i = 0; i < document.Layers.Count; i++)
    {
        IReadOnlyFileTypeLayer layer = document.Layers[i];
        using IFileTypeBitmapSource bitmap = layer.GetBitmap();
        using IFileTypeBitmapLock lk = bitmap.Lock();
        var rgba = new byte[layer.Size.Width * layer.Size.Height * 4];
        for (int y = 0; y < layer.Size.Height; y++)
        {
            // Rows are copied one at a time because BufferStride may exceed Width * 4. With a
            // 3-pixel row and a stride of 16, for example, 12 of every 16 bytes are taken.
            Marshal.Copy(lk.Buffer + y * lk.BufferStride, rgba, y * layer.Size.Width * 4, layer.Size.Width * 4);
        }

        // The hash is taken over the pixels swapped back to RGBA order. Its first 16 hex digits,
        // which are the first 8 bytes of the SHA-256, are printed.
        string digest = Convert.ToHexStringLower(SHA256.HashData(SwapRedBlue(rgba)))[..16];
        Console.WriteLine($"{layer.Name}  {(layer.Visible ? "visible" : "hidden")}  {digest}");
    }
}

void Save(string output, string[] rest)
{
    PropertyCollection options = mng.CreateDefaultSaveProperties();
    // Finds an option by name and casts it. A name the plug-in does not declare gives null, so the
    // following .Value throws. A property of another type throws InvalidCastException.
    T Option<T>(string name) where T : Property => (T)options.Find(p => p.Name == name)!;
    var layers = new List<(string Name, MngImage Png)>();
    for (int i = 0; i < rest.Length; i++)
    {
        switch (rest[i])
        {
            // The guard keeps "--delay" from reading past the end. As the last argument it falls
            // to default, has no '=', and throws the usage.
            case "--delay" when i + 1 < rest.Length:
                Option<Int32Property>("DefaultDelay").Value = int.Parse(rest[++i]);
                break;
            case "--force-delay":
                Option<BooleanProperty>("ForceDelay").Value = true;
                break;
            case "--disposal" when i + 1 < rest.Length:
                // Accepts any letter case, so "Combine" and "combine" both parse. An unknown name
                // throws ArgumentException.
                Option<StaticListChoiceProperty>("DefaultDisposal").Value = Enum.Parse<Disposal>(rest[++i], ignoreCase: true);
                break;
            case "--force-disposal":
                Option<BooleanProperty>("ForceDisposal").Value = true;
                break;
            default:
                // Splits at the first '=', so "Sky=a=b.png" gives the name "Sky" and the file
                // "a=b.png".
                int at = rest[i].IndexOf('=');
                if (at < 0)
                {
                    throw new ArgumentException(Usage);
                }

                layers.Add((rest[i][..at], MngCodec.DecodePng(File.ReadAllBytes(rest[i][(at + 1)..]))));
                break;
        }
    }

    // The switch only calls Save when some argument holds '='. Each such argument either becomes a
    // layer or is consumed as a --delay or --disposal value whose parse then throws, so layers[0]
    // exists here.
    var size = new SizeInt32(layers[0].Png.Width, layers[0].Png.Height);
    using IFileTypeDocument<ColorBgra32> document = new FileTypeDocumentFactory().CreateDocumentBgra32(size.Width, size.Height);
    foreach ((string name, MngImage png) in layers)
    {
        if (png.Width != size.Width || png.Height != size.Height)
        {
            throw new ArgumentException($"{name} is {png.Width} x {png.Height}, not {size.Width} x {size.Height} like the first layer");
        }

        // The new layer is not yet in the document. Its pixels are written first, and it is added
        // at the end of the loop.
        IFileTypeBitmapLayer layer = document.CreateBitmapLayer();
        layer.Name = name;
        // Only the first frame of each PNG is used. It is turned from RGBA into the document's
        // BGRA and then copied row by row with the lock's stride.
        byte[] bgra = SwapRedBlue(png.Frames[0].Rgba);
        using (IFileTypeBitmapSink bitmap = layer.GetBitmap())
        using (IFileTypeBitmapLock lk = bitmap.Lock(new RectInt32(0, 0, size.Width, size.Height), BitmapLockOptions.Write))
        {
            for (int y = 0; y < size.Height; y++)
            {
                Marshal.Copy(bgra, y * size.Width * 4, lk.Buffer + y * lk.BufferStride, size.Width * 4);
            }
        }

        // Layers go in in argument order, so the first NAME=FILE is the bottom layer.
        document.Layers.Add(layer);
    }

    // Saved in memory first, so a failed save leaves no file behind.
    using var file = new MemoryStream();
    // Each progress report is printed as a whole percent, so 33.3 shows as "33%".
    mng.Save(document, options, file, (_, e) => Console.WriteLine($"{e.Percent:0}%"));
    File.WriteAllBytes(output, file.ToArray());
    Console.WriteLine($"Wrote {output}: {layers.Count} frames of {size.Width} x {size.Height}");
}

// Turns RGBA into BGRA and back, in a copy.
static byte[] SwapRedBlue(byte[] pixels)
{
    // The input is cloned so the caller's array stays unchanged. Bytes 0 and 2 of each 4-byte
    // pixel are swapped, so applying the method twice restores the original.
    var swapped = (byte[])pixels.Clone();
    for (int i = 0; i < swapped.Length; i += 4)
    {
        (swapped[i], swapped[i + 2]) = (swapped[i + 2], swapped[i]);
    }

    return swapped;
}

// Paint.NET hands itself to the plug-in as the host; here this program does.
sealed class Host : IFileTypeHost;
