/*
 * Exercises DazReader.SafeReadText on plain, gzip-compressed and truncated .duf text in temporary
 * files. It also checks when Asset falls back to a path on disk.
 */
using Daz_to_VAR_Converter;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Daz_to_VAR_Converter.Tests;

public class ReaderTests
{
    private const string Duf = "{\"asset_info\": {\"type\": \"character\"}}";

    [Fact]
    public void SafeReadText_ReadsPlainAndGzippedDuf_AndGivesNullForBrokenOne()
    {
        string plain = Path.GetTempFileName();
        File.WriteAllText(plain, Duf);
        Assert.Equal("character", (string?)DazReader.SafeReadText(plain)!["asset_info"]!["type"]);

        string gzipped = Path.GetTempFileName();
        // The same JSON is written gzip-compressed and must give the same result as the plain
        // file.
        using (var file = File.Create(gzipped))
        using (var gzip = new GZipStream(file, CompressionMode.Compress))
            gzip.Write(Encoding.UTF8.GetBytes(Duf));
        Assert.Equal("character", (string?)DazReader.SafeReadText(gzipped)!["asset_info"]!["type"]);

        string broken = Path.GetTempFileName();
        // Truncated JSON is expected to make SafeReadText return null instead of throwing.
        File.WriteAllText(broken, "{\"asset_info\": ");
        Assert.Null(DazReader.SafeReadText(broken));
    }

    [Fact]
    public void Asset_FindsLooseFileOnDiskOnlyWithoutZip()
    {
        string loose = Path.GetTempFileName();

        // With an empty entry list, an existing file path is kept as sourcePath.
        Assert.Equal(loose, new Asset("skin", loose, new List<string>()).sourcePath);
        // With archive entries that do not match, the disk is not searched.
        Assert.Null(new Asset("skin", loose, new List<string> { "Content/other.jpg" }).sourcePath);
    }
}
