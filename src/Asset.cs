/*
 * Represents one file referenced by a scene file, compared by its unescaped internal path, and
 * resolves where to read it from: a matching archive entry, the given path itself, or a
 * content-directory lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Daz_to_VAR_Converter;
public class Asset : IEquatable<Asset>
{
    private string _dazPath;
    public string name { get; private set; }
    public AssetType assetType { get; set; }
    public string dazPath { 
        get { return _dazPath; }
        private set { _dazPath = Uri.UnescapeDataString(value); }
    }
    public string sourcePath { get; private set; }
    public float value { get; private set; }

    public Asset(string? name, string path, List<string> zipPaths, AssetType assetType = AssetType.texture, float val = 0)
    {
        // A null name or path leaves every property unset.
        if (name == null || path == null) return;
        this.name = name;
        this.dazPath = path;
        value = val;
        this.assetType = assetType;
        // Drops the first character so that EndsWith can match archive entries whatever prefix
        // they carry.
        string testPath = dazPath.Remove(0, 1);
        sourcePath = zipPaths.Where(x => x.EndsWith(testPath, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        // Filesystem fallbacks run only when there are no archive paths at all; with a non-empty
        // list and no match, sourcePath stays null.
        if (sourcePath == null && zipPaths.Count == 0)
        {
            //File without Zip
            if(File.Exists(path))
            {
                sourcePath = path;
                return;
            }
            //Daz Install
            sourcePath = DazContentPaths.GetAsset(dazPath);
        }    
    }

    public bool Equals(Asset? other)
    {
        if (this.dazPath == other.dazPath)
        {
            return true;
        }
        else { return false; }
    }
}
