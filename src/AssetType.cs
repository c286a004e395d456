namespace Daz_to_VAR_Converter;
/// <summary>
/// What an Asset is, which decides where GetFilePath puts it in the .var.
/// </summary>
public enum AssetType
{
    texture,
    textureDifuse,
    textureSpecular,
    textureNormal,
    character,
    morph,
    presetSkin,
    presetSkinThumb,
    presetAppearance,
    presetApperanceThumb,
    saveThumb
}
