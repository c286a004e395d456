using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Daz_to_VAR_Converter;
/// <summary>
/// Converts one modifier of a .dsf morph into VaM's morph description (.vmi) and its deltas (.vmb).
/// </summary>
public class DAZMorph
{
    private string? id;
    private string? displayName;
    private string? group;
    private string? region;
    private string? min;
    private string? max;
    private List<JToken> deltas = new List<JToken>();

    /// <summary>
    /// Reads the modifier's id, channel, region, group and deltas; each of them but the id may be
    /// absent, as for a pure controller, which has no deltas.
    /// </summary>
    public void Import(JObject modifier)
    {
        id = (string?)modifier["id"];
        JToken? channel = modifier["channel"];
        displayName = (string?)channel?["label"] ?? id;
        // Daz's own defaults for a float channel's range.
        min = (string?)channel?["min"] ?? "0";
        max = (string?)channel?["max"] ?? "1";
        region = (string?)modifier["region"] ?? "";
        group = (string?)modifier["group"] ?? "";
        JToken? values = modifier["morph"]?["deltas"]?["values"];
        deltas = values != null ? values.ToList() : new List<JToken>();
    }

    /// <summary>
    /// The .vmi: VaM writes every value as a string. Formulas stay empty, since dependent morphs
    /// are added to the save as morphs of their own.
    /// </summary>
    public JObject? GetMetaJSON()
    {
        return new JObject()
        {
            ["id"] = id,
            ["displayName"] = displayName,
            ["group"] = group,
            ["region"] = region,
            ["min"] = min,
            ["max"] = max,
            ["numDeltas"] = deltas.Count.ToString(),
            ["isPoseControl"] = "false",
            ["formulas"] = new JArray(),
        };
    }

    /// <summary>
    /// Writes the count, then each delta as its vertex index and x, y, z, little-endian. Daz's
    /// centimetres become metres, and x is mirrored into Unity's left-handed frame. The stream is
    /// left open for the caller to write into the .var.
    /// </summary>
    public void SaveDeltasToBinaryFile(Stream stream)
    {
        using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(deltas.Count);
            foreach (JToken delta in deltas)
            {
                writer.Write((int)delta[0]!);
                writer.Write(-(float)delta[1]! / 100f);
                writer.Write((float)delta[2]! / 100f);
                writer.Write((float)delta[3]! / 100f);
            }
        }
    }
}
