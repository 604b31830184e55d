/*
 * Returns the embedded logo as a standalone Bitmap copy that outlives the disposed stream, or null
 * when the resource is missing.
 */
using System.Drawing;

namespace BradeLix;

public static class Brand
{
    public static Image? LoadLogo()
    {
        using var resource = typeof(Brand).Assembly.GetManifestResourceStream("Zalvilia.Logo.png");
        if (resource is null) return null;
        using var source = Image.FromStream(resource);
        return new Bitmap(source);
    }
}
