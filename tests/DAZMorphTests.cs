/*
 * Runs DAZMorph end to end: a modifier parsed from JSON goes through Import, then GetMetaJSON and
 * SaveDeltasToBinaryFile, and each result is compared with a hand-built expectation. The second
 * test covers a modifier that has nothing but an id.
 */
using Daz_to_VAR_Converter;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using Xunit;

namespace Daz_to_VAR_Converter.Tests;

public class DAZMorphTests
{
    [Fact]
    public void ShapeMorph_GivesVmiAndVmbInVamUnits()
    {
        var converter = new DAZMorph();
        // The numeric min and max in the channel are expected back as the strings "-1" and "1.5",
        // because Import casts them to string.
        converter.Import(JObject.Parse(@"{
            'id': 'PHMNose', 'region': 'Nose', 'group': '/Head/Nose',
            'channel': { 'label': 'Nose Size', 'min': -1, 'max': 1.5 },
            'morph': { 'deltas': { 'count': 2, 'values': [ [ 7, 1, 2, -3 ], [ 42, -0.5, 0, 10 ] ] } } }"));

        JObject vmi = converter.GetMetaJSON()!;
        Assert.True(JToken.DeepEquals(JObject.Parse(@"{
            'id': 'PHMNose', 'displayName': 'Nose Size', 'group': '/Head/Nose', 'region': 'Nose',
            'min': '-1', 'max': '1.5', 'numDeltas': '2', 'isPoseControl': 'false', 'formulas': [] }"), vmi), vmi.ToString());

        var vmb = new MemoryStream();
        converter.SaveDeltasToBinaryFile(vmb);
        var expected = new MemoryStream();
        var writer = new BinaryWriter(expected);
        writer.Write(2);
        // Delta [7, 1, 2, -3] keeps index 7 as an int. x = 1 is negated and divided by 100 to give
        // -0.01, y = 2 gives 0.02 and z = -3 gives -0.03.
        writer.Write(7); writer.Write(-0.01f); writer.Write(0.02f); writer.Write(-0.03f);
        writer.Write(42); writer.Write(0.005f); writer.Write(0f); writer.Write(0.1f);
        Assert.Equal(expected.ToArray(), vmb.ToArray());
        // A disposed MemoryStream reports CanWrite as false, so this shows the BinaryWriter left
        // the stream open.
        Assert.True(vmb.CanWrite);
    }

    [Fact]
    public void ControllerWithoutMorph_GivesNoDeltas()
    {
        var converter = new DAZMorph();
        converter.Import(JObject.Parse("{ 'id': 'CTRLBody' }"));

        Assert.Equal("0", (string?)converter.GetMetaJSON()!["numDeltas"]);
        Assert.Equal("CTRLBody", (string?)converter.GetMetaJSON()!["displayName"]);
        var vmb = new MemoryStream();
        converter.SaveDeltasToBinaryFile(vmb);
        // With no deltas, only the four-byte count of zero is written.
        Assert.Equal(BitConverter.GetBytes(0), vmb.ToArray());
    }
}
