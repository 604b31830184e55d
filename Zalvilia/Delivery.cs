/*
 * Data shapes: a delivery holds a title and its files, each with a name, size, download URL and
 * MD5, and a checkpoint pairs a signature with integer sets keyed by string.
 */
using System.Collections.Generic;

namespace Zalvilia;

public sealed class Delivery
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public List<DeliveryFile> Files { get; set; } = new();
}

public sealed class DeliveryFile
{
    public string Filename { get; set; } = "";
    public long Filesize { get; set; }
    public string Downloadurl { get; set; } = "";
    public string Md5 { get; set; } = "";
}

public sealed class Checkpoint
{
    public string Signature { get; set; } = "";
    /// <summary>
    /// HashSet ignores duplicates, so adding the same integer twice leaves the set unchanged.
    /// </summary>
    public Dictionary<string, HashSet<int>> Blocks { get; set; } = new();
}
