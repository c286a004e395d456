/*
 * Extracts from one parsed scene file what conversion needs: per-region texture assets, whether it
 * is a character or a skin preset, its morph values and a preview image. The constructor first
 * runs ParseTextureAssets for each region, which also sets character from the UV set, then
 * classifies the file and builds the path and thumbnail assets. IsValidG2 becomes true only when
 * every step finishes; a failed region or an exception leaves it false, possibly with some fields
 * already filled. Callers read textures back through GetTextureAsset by type and region.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Daz_to_VAR_Converter;
public class DufClass
{
    public bool isCharacter { get; private set; }

    /// <summary>
    /// Default name, also returned by ParseUVSet for an empty or unknown UV set; each parsed region
    /// overwrites it, so the last region's UV set wins.
    /// </summary>
    public string character { get; private set; } = "Lexi";

    public Asset dufPath { get; private set; }
    
    public Asset thumbNail { get; private set; }
    public Asset apperance { get; private set; }
    public Asset apperanceThumbnail { get; private set; }
    public bool IsValidG2 { get; private set; }
    /// <summary>
    /// Material name prefixes, parsed in this order; each must succeed or the file is rejected.
    /// </summary>
    public List<string> textureRegions = [ "Face", "Torso","Legs","Irises"];
    public List<Asset>? textureAssets = new List<Asset>();
    public List<Asset>? morphAssets = new List<Asset>();
    public List<Asset>? assets = new List<Asset>();
    public DufClass(model model, JObject o, string dufPath, List<string> zipPaths)
    {
        try
        {
            // Stops at the first region that fails, so later regions and the rest of the
            // constructor are skipped.
            foreach (var x in textureRegions)
            {
                if (!ParseTextureAssets(x,o,zipPaths))
                {
                    IsValidG2 = false;
                    return;
                }
            }
            if ((string)o["asset_info"]["type"] == "character")
            {
                isCharacter = true;
                // The scene file's own path is recorded twice, as the character and as an
                // appearance preset.
                this.dufPath = new Asset("dufPath",dufPath, zipPaths, AssetType.character);
                apperance = new Asset("apperancePreset", dufPath, zipPaths, AssetType.presetAppearance);
               
                // Only modifiers carrying a channel become morphs; the URL loses its fragment,
                // e.g. /data/m.dsf#Smile gives /data/m.dsf, and current_value becomes the morph
                // value.
                foreach (var item in ((JArray)o["scene"]["modifiers"]))
                {
                    if (item["channel"] != null)
                    {
                        string name = (string)item["id"];
                        string path = (string)item["url"];
                        path = path.Split('#').First();
                        float val = (float)item["channel"]["current_value"];
                        var asset = new Asset(name, path, zipPaths, AssetType.morph, val);
                       
                        morphAssets.Add(asset);

                    }
                }
            }
            else
            {
                this.dufPath = new Asset("dufPath", dufPath, zipPaths, AssetType.presetSkin);
            }


            string? imagePath;
            // Archive input looks for an entry equal to the scene path plus .png or .jpg, ignoring
            // case, taking whichever comes first in the list; loose input uses GetAssetImage,
            // which prefers .jpg.
            if (zipPaths.Count > 0)
            {
                imagePath = zipPaths.Where(x => x.Equals(dufPath + ".png", StringComparison.OrdinalIgnoreCase) || x.Equals(dufPath + ".jpg", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            }
            else
            {
                imagePath = DazContentPaths.GetAssetImage(dufPath);
            }
            if (imagePath != null)
            {
                // A character's image serves as both the save thumbnail and the appearance
                // thumbnail.
                if (isCharacter)
                {
                    thumbNail = new Asset("photo", imagePath, zipPaths, AssetType.saveThumb);
                    apperanceThumbnail = new Asset("appearnceThumbnail", imagePath, zipPaths, AssetType.presetApperanceThumb);
                }
                else
                {
                    thumbNail = new Asset("preset_photo", imagePath, zipPaths, AssetType.presetSkinThumb);

                }
            }
            IsValidG2 = true;

        }
        catch(Exception ex) {
            Log.Write("Duf is not valid Genesis 2", ex);
            IsValidG2 = false;
        }
    }

    public Asset? GetTextureAsset(AssetType assetType, string textureRegion)
    {
        // Returns the first asset added for that type and region, or null when that channel was
        // never found.
        return textureAssets.Where(x => x.assetType == assetType && x.name == textureRegion).FirstOrDefault();
    }
    private void Add(Asset asset) { if (!this.assets.Contains(asset)) { assets.Add(asset); } }

    /// <summary>
    /// Returns false when the file is not for the expected figure or the region has no material;
    /// files of any other type return true without adding assets.
    /// </summary>
    private bool ParseTextureAssets(string textureRegion,JObject o, List<string> zipPaths)
    {
        try { 
        string? type = (string)o["asset_info"]["type"];
        //Fill Material based on type If material identify character genesis
        if (type == "preset_material")
        {
            // Material presets are recognised by their unescaped asset id containing the figure
            // name, ignoring case.
            if (!Uri.UnescapeDataString((string)o["asset_info"]["id"]).Contains("Genesis 2", StringComparison.OrdinalIgnoreCase))
            {
                    return false;
            }

            // Presets store each channel as an animation entry whose url names the region and
            // channel.
            JArray? animations = (JArray?)o["scene"]["animations"];

            // With no animations the region still counts as parsed and adds no assets.
            if (animations != null)
            {
                string path;
                // Unlike the character branch, a preset always adds diffuse, specular and normal
                // assets; a missing channel gives a null path and so an Asset with no properties
                // set.
                path = GetTexturepath(animations.Where(x => x["url"].Value<string>() == "name://@selection#materials/"+ textureRegion +":?uv_set").FirstOrDefault());
                    character = ParseUVSet(path);
                path = GetTexturepath(animations.Where(x => x["url"].Value<string>() == "name://@selection#materials/" + textureRegion + ":?diffuse/image_file").FirstOrDefault());
                var difuseAsset = new Asset(textureRegion, path, zipPaths, AssetType.textureDifuse);
                textureAssets.Add(difuseAsset);

                path = GetTexturepath(animations.Where(x => x["url"].Value<string>() == "name://@selection#materials/"+ textureRegion + ":?extra/studio_material_channels/channels/Specular%20Color/image_file").FirstOrDefault());
                var specularAsset = new Asset(textureRegion, path, zipPaths, AssetType.textureSpecular);
                textureAssets.Add(specularAsset);
                    
                path = GetTexturepath(animations.Where(x => x["url"].Value<string>() == "name://@selection#materials/" + textureRegion + ":?extra/studio_material_channels/channels/Normal%20Map/value").FirstOrDefault());
                    var normalAsset = new Asset(textureRegion, path, zipPaths, AssetType.textureNormal);
                    textureAssets.Add(normalAsset);

                }
        }
        else if(type == "character")
        {
                // A character file must contain a node with the expected figure id, or this region
                // fails.
                if (!((JArray)o["scene"]["nodes"]).Any(x => ((string)x["id"]) == "Genesis2Female"))
                {
                   return false;
                }
                var materials = (JArray?)o["scene"]["materials"];
                if (materials != null)
            {
                        // Takes the first material whose id starts with the region name ignoring
                        // case, e.g. Face matches Face_1.
                        var material = materials.Where(x => ((string)x["id"]).StartsWith(textureRegion, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if(material == null)
                        {
                            return false;
                        }
                        string uvset = (string)material["uv_set"];
                        character = ParseUVSet(uvset);


                        string path = (string)material["diffuse"]["channel"]["image_file"];
                        var difuseAsset = new Asset(textureRegion, path, zipPaths, AssetType.textureDifuse);
                        textureAssets.Add(difuseAsset);

                        // Normal and specular maps sit under the studio_material_channels extra
                        // block and are added only when present.
                        var extra = material["extra"].Where(i => i["type"].Value<string>() == "studio_material_channels").FirstOrDefault();

                        if(extra != null)
                        {
                            var normal = extra["channels"].Where(x => x["channel"]["id"].ToString() == "Normal Map").FirstOrDefault();

                            if(normal != null)
                            {
                                path = (string)normal["channel"]["image_file"];
                                var normalAsset = new Asset(textureRegion, path, zipPaths, AssetType.textureNormal);
                                textureAssets.Add(normalAsset);
                            }
                            var specular = extra["channels"].Where(x => x["channel"]["id"].ToString() == "Specular Color").FirstOrDefault();
                            if(specular != null)
                            {
                                path = (string)specular["channel"]["image_file"];
                                var specularAsset = new Asset(textureRegion, path, zipPaths, AssetType.textureSpecular);
                                textureAssets.Add(specularAsset);
                            }
                        }


                }
            }

            return true;

        }   
        catch(Exception ex) 
        {
            Log.Write("Error on ParseTextureAssets", ex);
            return false;
        }
    }

    /// <summary>
    /// Maps the unescaped fragment after '#' in a UV set URL to a target name; empty input or an
    /// unknown name gives the default. A URL without '#' throws, which the caller reports as a
    /// failed region.
    /// </summary>
    private string ParseUVSet(string raw)
    {
        if (!string.IsNullOrEmpty(raw))
        {
            string? name = Uri.UnescapeDataString(raw.Split("#")[1]);
            switch (name)
            {
                case "Base Female":
                    {
                        return "Lexi";
                    }
                case "Gia":
                {
                    return "Female 6";
                }
                case "Lilith 6":
                {
                    return "Female 16";
                }

                case "Mei Lin":
                {
                    return "Female 14";
                }
                case "Monique 6":
                {
                    return "Female 13";
                }
                case "Stephanie 6":
                {
                    return "Female 5";
                }
                case "Victoria 5":
                {
                    return "Female 10";
                }
                case "Victoria 6":
                {
                    return "Female 2";
                }
                case "Base Male":
                {
                    return "Male 4";
                }
                case "Michael 6":
                {
                    return "Male 1";
                }
                case "Gianni 6":
                {
                    return "Male 2";
                }
                case "Darius 6":
                {
                    return "Male 3";
                }
                case "Lee 6":
                {
                    return "Male 8";
                }
                case "Scott 6":
                {
                    return "Male 9";
                }
                    default: { return "Lexi"; }

            }

        }
        else { return "Lexi"; }
        
    }
    private string GetTexturepath(JToken token)
    {
        // Otherwise reads the second element of the first entry in keys.
        if (token == null) { return null; }
        return (string)token["keys"][0][1];
    }
}
