/*
 * Loads scene files as JSON objects whether they are stored gzip-compressed or plain. Both
 * SafeReadText overloads feed a MemoryStream to DecompressGzipStream, which checks the first three
 * bytes and either inflates or copies them into a fresh stream rewound to zero, and Json.NET then
 * parses that. Any failure is logged and returned as null, so callers test for null instead of
 * catching.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO.Compression;
using System.IO;

namespace Daz_to_VAR_Converter
{
    public static class DazReader
    {
        private static string GzipBytePattern = "1F-8B-08";
       
        
        public static JObject? SafeReadText(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                using (Stream inputStream = File.OpenRead(path))
                {
                    MemoryStream ms = new MemoryStream();
                    inputStream.CopyTo(ms);
                    // The file is copied whole into memory first so that IsGzip can seek back to
                    // the start after peeking at the header.
                    ms = DecompressGzipStream(ms);
                    using (StreamReader sr = new StreamReader(ms))
                    using (JsonTextReader jr = new JsonTextReader(sr))
                    {
                        // The cast throws if the top-level value is not an object; the catch turns
                        // that into null.
                        return (JObject)JObject.ReadFrom(jr);
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Write("SafeRead string Failed on " + path, ex);
                return null;
            }
        }
        public static JObject? SafeReadText(MemoryStream ms)
        {
            try
            {
                ms = DecompressGzipStream(ms);

                using (StreamReader sr = new StreamReader(ms))
                using (JsonTextReader jr = new JsonTextReader(sr))
                {
                    return (JObject)JObject.ReadFrom(jr);
                }
                
            }
            catch (Exception ex)
            {
                Log.Write("SafeRead memorystream Failed" , ex);
                return null;
            }
        }
   
        private static MemoryStream DecompressGzipStream(MemoryStream input)
        {
            MemoryStream decompressed = new MemoryStream();
            if (IsGzip(input))
            {
                using (GZipStream dstream = new GZipStream(input, CompressionMode.Decompress))
                {
                    dstream.CopyTo(decompressed);
                }
            }
            else
            {
                input.CopyTo(decompressed);
            }
            decompressed.Position = 0;
            return decompressed;
        }

        private static bool IsGzip(byte[] bytes)
        {
            // BitConverter renders the bytes as hyphen-separated uppercase hex, the same form as
            // the pattern string.
            if (bytes.Length >= 3 && BitConverter.ToString(bytes, 0, 3) == GzipBytePattern)
            {
                return true;
            }
            return false;
        }


        private static bool IsGzip(MemoryStream source)
        {
            byte[] arr = new byte[3];
            source.Position = 0;
            // A stream shorter than three bytes leaves the rest of the buffer zero, which does not
            // match the pattern.
            source.Read(arr, 0, 3);
            source.Position = 0;
            return IsGzip(arr);
        }
    }
}
