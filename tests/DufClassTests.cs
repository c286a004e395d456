/*
 * Builds synthetic Genesis 2 .duf documents and a matching list of archive entry paths, then
 * checks what DufClass reports: figure validity, kind, textures, morphs and thumbnails. One
 * document is a character with materials and modifiers, and the other is a material preset
 * expressed as animations. Genesis 8 variants of both documents are expected to be rejected.
 */
using Daz_to_VAR_Converter;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Daz_to_VAR_Converter.Tests;

public class DufClassTests
{
    /// <summary>
    /// Every material and animation shares this UV set URL, with spaces percent-encoded.
    /// </summary>
    private const string UvSet = "/data/DAZ%203D/Genesis%202/Female/UV%20Sets/DAZ/Victoria%205.dsf#Victoria%205";
    private const string Morph = "/data/DAZ%203D/Genesis%202/Female/Morphs/Me/PHMNose.dsf";
    private static readonly string[] Regions = { "Face", "Torso", "Legs", "Irises" };

    /// <summary>
    /// The archive entries hold one texture per region, the morph .dsf with real spaces instead of
    /// %20, the .duf itself and a .png of the same name beside it.
    /// </summary>
    private static List<string> ZipPaths(string duf) =>
        Regions.Select(r => "Content/Runtime/Textures/V5/" + r + ".jpg")
            .Append("Content/data/DAZ 3D/Genesis 2/Female/Morphs/Me/PHMNose.dsf")
            .Append(duf).Append(duf + ".png").ToList();

    /// <summary>
    /// The character has one node whose id is the figure name and one material per region that
    /// points at its texture. It also has two modifiers: a morph with current_value 0.5 and a local
    /// "#skeleton" reference.
    /// </summary>
    private static JObject Character(string figure) => JObject.FromObject(new
    {
        asset_info = new { type = "character" },
        scene = new
        {
            nodes = new[] { new { id = figure } },
            materials = Regions.Select(r => new
            {
                id = r + "-1",
                uv_set = UvSet,
                diffuse = new { channel = new { image_file = "/Runtime/Textures/V5/" + r + ".jpg" } },
                extra = new object[0],
            }),
            modifiers = new object[]
            {
                new { id = "PHMNose", url = Morph + "#PHMNose", channel = new { current_value = 0.5 } },
                new { id = "skeleton", url = "#skeleton" },
            },
        },
    });

    /// <summary>
    /// The preset has no materials array. Instead, each region gets two animation entries, one
    /// setting uv_set and one setting the diffuse image_file, each with a single key at time 0.
    /// </summary>
    private static JObject MaterialPreset(string id) => JObject.FromObject(new
    {
        asset_info = new { type = "preset_material", id },
        scene = new
        {
            animations = Regions.SelectMany(r => new[]
            {
                new { url = "name://@selection#materials/" + r + ":?uv_set", keys = new[] { new object[] { 0, UvSet } } },
                new { url = "name://@selection#materials/" + r + ":?diffuse/image_file", keys = new[] { new object[] { 0, "/Runtime/Textures/V5/" + r + ".jpg" } } },
            }),
        },
    });

    [Fact]
    public void Genesis2Character_GivesCharacterTexturesMorphsAndThumbnail()
    {
        string duf = "Content/People/Genesis 2 Female/Characters/V5.duf";
        var dufClass = new DufClass(new model(), Character("Genesis2Female"), duf, ZipPaths(duf));

        Assert.True(dufClass.IsValidG2);
        Assert.True(dufClass.isCharacter);
        Assert.Equal("Female 10", dufClass.character);
        Assert.Equal("Content/Runtime/Textures/V5/Legs.jpg", dufClass.GetTextureAsset(AssetType.textureDifuse, "Legs")!.sourcePath);
        var morph = Assert.Single(dufClass.morphAssets!);
        Assert.Equal("Content/data/DAZ 3D/Genesis 2/Female/Morphs/Me/PHMNose.dsf", morph.sourcePath);
        // Exactly one morph asset is expected, carrying the modifier channel's current_value of
        // 0.5, so the "#skeleton" modifier yields none.
        Assert.Equal(0.5f, morph.value);
        // The expected thumbnail is the .duf path with ".png" appended, as listed in ZipPaths.
        Assert.Equal(duf + ".png", dufClass.thumbNail.sourcePath);
        Assert.Equal(AssetType.presetApperanceThumb, dufClass.apperanceThumbnail.assetType);
    }

    [Fact]
    public void Genesis2MaterialPreset_GivesSkinPresetFromAnimations()
    {
        string duf = "Content/People/Genesis 2 Female/Materials/V5 Skin.duf";
        var dufClass = new DufClass(new model(), MaterialPreset("/People/Genesis%202%20Female/V5%20Skin.duf"), duf, ZipPaths(duf));

        Assert.True(dufClass.IsValidG2);
        Assert.False(dufClass.isCharacter);
        Assert.Equal("Female 10", dufClass.character);
        Assert.Equal(AssetType.presetSkin, dufClass.dufPath.assetType);
        // Irises is the last of the four regions, so its diffuse texture is expected to be found
        // from the animation entries as well.
        Assert.Equal("Content/Runtime/Textures/V5/Irises.jpg", dufClass.GetTextureAsset(AssetType.textureDifuse, "Irises")!.sourcePath);
        Assert.Equal(AssetType.presetSkinThumb, dufClass.thumbNail.assetType);
    }

    [Fact]
    public void OtherFigures_AreRejected()
    {
        string duf = "Content/People/Genesis 8 Female/V8.duf";
        // Only the figure id or the preset id changes to Genesis 8, and IsValidG2 must then be
        // false.
        Assert.False(new DufClass(new model(), Character("Genesis8Female"), duf, ZipPaths(duf)).IsValidG2);
        Assert.False(new DufClass(new model(), MaterialPreset("/People/Genesis%208%20Female/V8%20Skin.duf"), duf, ZipPaths(duf)).IsValidG2);
    }
}
