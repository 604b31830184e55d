/*
 * Holds the cinema's settings and persists them as JSON in a per-user local application data file.
 * Load reads that file back and gives null when it is absent or fails with an I/O or JSON error.
 * Save creates the folder first and then hands the writing to Zalvilia.Receiver.Save.
 */
#pragma warning disable CA1416
using System.Text.Json;

namespace BradeLix;

public sealed class CinemaProfile
{
    public static string ProfilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALVILIA", "Receptor", "perfil.json");
    public string DestinationVolumeId { get; set; } = "";
    /// <summary>
    /// Each new instance gets a fresh 32-digit hex GUID. A loaded profile keeps the stored value
    /// whenever the JSON contains one.
    /// </summary>
    public string NodeId { get; set; } = Guid.NewGuid().ToString("N");
    public string CinemaName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string DefaultFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZALVILIA-DCP");
    public DateTimeOffset? LastAutomaticCheckUtc { get; set; }
    public bool AutomaticDownloads { get; set; }
    public bool AutomaticDownloadsPaused { get; set; }

    public static CinemaProfile? Load()
    {
        try { return File.Exists(ProfilePath) ? JsonSerializer.Deserialize<CinemaProfile>(File.ReadAllText(ProfilePath), Zalvilia.Receiver.Json) : null; }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath)!);
        Zalvilia.Receiver.Save(ProfilePath, this);
    }
}
#pragma warning restore CA1416
