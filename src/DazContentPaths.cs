/*
 * Reads the user's content directories from the registry once, in the static constructor, and
 * resolves asset paths against them in list order. FoundPaths reports whether any directory was
 * loaded, the GetAsset overloads return the first directory-plus-path that exists, and
 * GetAssetImage finds a .jpg or .png preview beside an existing file.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace Daz_to_VAR_Converter
{
    public static class DazContentPaths
    {
        public static bool FoundPaths
        {
            get {
                return ContentPaths != null && ContentPaths.Count > 0;
            }
        } 
        static List<string> ContentPaths { get; set; }
        /// <summary>
        /// Runs once before first use; any failure, such as a missing count value, sets the list to
        /// null, which FoundPaths and both GetAsset overloads treat as having no directories.
        /// </summary>
        static DazContentPaths()
        {
            try
            {
                ContentPaths = new List<string>();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\DAZ\Studio4"))
                {
                    if (key != null)
                    {
                        int numContentDirs = (int)key.GetValue("NumContentDirs");
                        Console.WriteLine("Found " + numContentDirs + " Daz content paths");
                        for (int i = 0; i < numContentDirs; i++)
                        {
                            string? path = (string?)key.GetValue("ContentDir" + i);
                            ContentPaths.Add(path);
                        }
                    }
                }
            }
            catch
            {
                ContentPaths = null;
            }

        }

        /// <summary>
        /// Returns sourcePath if dazpath is valid. Otherwise null
        /// </summary>
        public static string? GetAsset(string dazPath)
        {
            if (ContentPaths == null) return null;
            foreach (string path in ContentPaths)
            {
                // Plain concatenation with no separator added, e.g. D:\Lib plus /Runtime/x.jpg
                // gives D:\Lib/Runtime/x.jpg, so the asset path must supply the joining separator.
                string fullpath = path + dazPath;
                if (File.Exists(fullpath)) return fullpath;
            }
            return null;
        }
        public static string? GetAsset(Asset asset)
        {
            if (ContentPaths == null) return null;
            foreach (string path in ContentPaths)
            {
                string fullpath = path + asset.dazPath;
                if (File.Exists(fullpath)) return fullpath;
            }
            return null;
        }
        public static string? GetAssetImage(string path)
        {
            // The preview is looked up only beside a file that itself exists, and .jpg wins when
            // both exist.
            if (File.Exists(path))
            {
                if (File.Exists(path + ".jpg")) return path + ".jpg";
                if (File.Exists(path + ".png")) return path + ".png";
                return null;
            }
            return null;

        }
    }
}
