/*
 * Loads the embedded 32×32 application icon once, at type initialization. A missing resource
 * throws, and the clone keeps the icon usable after its stream is disposed.
 */
using System.Drawing;

namespace BradeLix;

internal static class Branding
{
    public static readonly Icon Icon = LoadIcon();
    private static Icon LoadIcon()
    {
        using var resource = typeof(Branding).Assembly.GetManifestResourceStream("Zalvilia.AppIcon.ico")
            ?? throw new InvalidOperationException("Falta el icono ZALVILIA.");
        using var source = new Icon(resource, 32, 32);
        return (Icon)source.Clone();
    }
}
