/*
 * The constructor that MngFileTypeFactory calls: the file type's name, its extension, and that it
 * loads and saves layers.
 */
using PaintDotNet.FileTypes;

namespace DalraTec.Mng.PdnPlugin;

public sealed partial class MngFileType
{
    // Loading and saving need nothing from the host, so it is not kept.
    public MngFileType(IFileTypeHost host)
        : base("MNG", FileTypeFlags.SupportsLoading | FileTypeFlags.SupportsSaving | FileTypeFlags.SupportsLayers, ".mng")
    {
    }
}
