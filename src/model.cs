/*
 * Builds a Virt-A-Mate .var package, which is a zip archive, from Daz content that is either a
 * .zip archive or a single .duf file. Start chooses the source by extension and sets IsZip.
 * StartAsyncZip or StartAsyncDuf collects the valid DufClass objects and then calls
 * ProcessDufsAsync. That method fills an in-memory output archive with textures, converted morphs,
 * thumbnails, a scene save and presets, then meta.json, and writes the bytes to OutputPath. The
 * steps share the instance fields paths, dufClasses, dufZip and varZip, and the log collection
 * alreadyWritenFiles. That log both feeds the UI and records which entries were written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Daz_to_VAR_Converter
{
    /// <summary>
    /// Bindable model whose name and path properties read and write the application's user
    /// settings. Each step reports progress by inserting lines into alreadyWritenFiles through the
    /// UI dispatcher.
    /// </summary>
    public class model : INotifyPropertyChanged
    {
        /// <summary>
        /// In zip mode this holds every entry name of the input archive. The list is handed to each
        /// DufClass and each Asset so they can resolve references against it.
        /// </summary>
        private List<string>? paths;
        private List<DufClass>? dufClasses;
        /// <summary>
        /// Output archive opened in Update mode over varStream. AddZipEntry writes into it, and
        /// StoreMetaJsonAsync lists its entries.
        /// </summary>
        private ZipArchive? varZip;
        /// <summary>
        /// Input archive, set in StartAsyncZip and disposed in its finally block, so every read
        /// from it must finish inside the ProcessDufsAsync call made before that.
        /// </summary>
        private ZipArchive? dufZip;
        private MemoryStream? varStream;
        /// <summary>
        /// Newest-first log shown in the UI. Because AddZipEntry logs "ADDING &lt;entry name&gt;",
        /// the log also serves as a record of what the package holds.
        /// </summary>
        private ObservableCollection<string>? _alreadyWritenFiles = new ObservableCollection<string>();
        /// <summary>
        /// Chooses between reading assets from dufZip entries (true) and from files on disk
        /// (false).
        /// </summary>
        private bool IsZip = true;
        /// <summary>
        /// Splits a Daz formula output. For example, "Genesis2Female:/data/m/Arms.dsf#Arms?value"
        /// gives path "/data/m/Arms.dsf", target "Arms" and operation "value"; an output that does
        /// not match leaves all three groups empty.
        /// </summary>
        Regex dsfOutputRX = new Regex(@".*:(?<path>.*)#(?<target>.*)\?(?<operation>.*)");

        public model()
        {
            // Subscribes to settings changes so a new InputPath also resets CharacterName.
            Properties.Settings.Default.SettingChanging += OnSettingChanging;
        }
        /// <summary>
        /// The setter also raises VARFileName because that text is derived from this name.
        /// </summary>
        public string? CreatorName
        {
            get { return Properties.Settings.Default.CreatorName; }
            set
            {
                Properties.Settings.Default.CreatorName = value;
               
                OnPropertyChanged("CreatorName");
                OnPropertyChanged("VARFileName");
            }
        }
        public string? CharacterName
        {
            get { return Properties.Settings.Default.CharacterName; }
            set
            {
                Properties.Settings.Default.CharacterName = value;

                OnPropertyChanged("CharacterName");
                OnPropertyChanged("VARFileName");
            }
        }

        /// <summary>
        /// Example: CreatorName "Jo" and CharacterName "Jo Lisa" give "Jo.Lisa.1.var", because
        /// SanitizeString removes the creator name and trims the spaces left behind.
        /// </summary>
        public string? VARFileName
        {
            get
            {
                // Both names go through Path.GetFileNameWithoutExtension inside SanitizeString, so
                // a name containing a dot keeps only the part before its last dot.
                return $"Ouput VAR will be named {SanitizeString(CreatorName)}.{SanitizeString(CharacterName, true)}.1.var";
            }
        }

        /// <summary>
        /// Read-only here; no change notification is raised, so the value is whatever the settings
        /// hold when it is read.
        /// </summary>
        public string? OutputPath
        {
            get
            {
                return Properties.Settings.Default.OutputPath;
            }
        }

        public string? InputPath
        {
            get { return Properties.Settings.Default.InputPath; }
        }

        /// <summary>
        /// The setter replaces the whole collection and notifies, which is how Start clears the log
        /// for each run.
        /// </summary>
        public ObservableCollection<string>? alreadyWritenFiles
        {
            get { return _alreadyWritenFiles; }
            set
            {
                _alreadyWritenFiles = value;
                OnPropertyChanged("alreadyWritenFiles");
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// An empty name is the WPF convention for "all properties changed".
        /// </summary>
        private void OnPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs before the new value is stored, so it uses e.NewValue rather than InputPath.
        /// </summary>
        private void OnSettingChanging(object sender, System.Configuration.SettingChangingEventArgs e)
        {
            //Modifies the CharacterName whenever the InputPath changes to sanitize unwanted characters
            if (e.SettingName == "InputPath")
            {
                // Example: InputPath "C:\in\JoLisa.zip" with CreatorName "Jo" becomes "Lisa".
                // Going through the setter also refreshes VARFileName.
                CharacterName = SanitizeString(e.NewValue.ToString(), true);
            }
        }

        /// <summary>
        /// Fits a message to the list directly, accesess current UI state to add a log entry
        /// </summary>
        /// <param name="message">String containing the message</param>
        public void LogMessage(string message)
        {
            // Invoke blocks until the UI thread has run the insert. This is needed because the
            // pipeline runs inside Task.Run while the collection is bound to the UI.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                alreadyWritenFiles.Insert(0,  message);
            }));
        }

        /// <summary>
        /// Begin the sanitation process
        /// </summary>
        /// <param name="input"></param>
        /// <param name="charName">True if we want to culture the CreatorPreset out of it</param>
        /// <returns></returns>
        public string? SanitizeString(string? input, bool charName = false)
        {
            // Null, empty or whitespace input gives an empty string rather than null.
            if (string.IsNullOrWhiteSpace(input))
                return "";

            // Strips the directory and the extension, so a full input path reduces to its bare
            // file name.
            var temp = Path.GetFileNameWithoutExtension(input);
            // Removes every character that falls outside the kept character class.
            temp = Regex.Replace(temp, @"[^\w\s-_]", string.Empty);

            if (charName)
            {
                // string.Replace throws on a null or empty oldValue, so with no creator set the
                // name is kept whole.
                if (!string.IsNullOrEmpty(CreatorName))
                    temp = temp.Replace(CreatorName, "");
                // Removes the spaces left at either end after the creator name was cut out.
                temp = temp.Trim(' ');
            }

            return temp;

        }

        /// <summary>
        /// Returns to the caller at its first await, so callers cannot wait for completion;
        /// progress shows up only in the log. A missing file, or an extension other than the exact
        /// lowercase ".zip" or ".duf", leaves everything untouched.
        /// </summary>
        public async void Start()
        {
            if (File.Exists(InputPath))
            {
                // New collections for each run, so output from a previous run does not carry over.
                alreadyWritenFiles = new ObservableCollection<string>();
                paths = new List<string>();
                dufClasses = new List<DufClass>();

                var ext = Path.GetExtension(InputPath);
                if (ext == @".zip")
                {
                    IsZip = true;
                    // The archive opened here is disposed by StartAsyncZip in its finally block.
                    ZipArchive zip = ZipFile.OpenRead(InputPath);

                    // Runs the pipeline off the UI thread; that is why every log write goes
                    // through the dispatcher.
                    await Task.Run(() => StartAsyncZip(zip));                                        
                }
                else if (ext == ".duf")
                {
                    IsZip = false;
                    // A single .duf is processed only when DazContentPaths reports that content
                    // paths were found; otherwise nothing happens and nothing is logged.
                    if (DazContentPaths.FoundPaths)
                        await Task.Run(() => StartAsyncDuf());
                }
            }
        }

        /// <summary>
        /// Intialize manager to overared DAZ install and Gather assets from a single duf
        /// </summary>
        /// <returns></returns>
        private async Task StartAsyncDuf()
        {
            // Unreadable content ends the run silently; nothing goes to the UI log.
            JObject? dufContent = DazReader.SafeReadText(InputPath);
            if (dufContent == null) return;

            var dufClass = new DufClass(this, dufContent, InputPath, paths);
            // Only files that DufClass accepts as Genesis 2 are kept. If none pass,
            // ProcessDufsAsync posts the "No Genesis 2 files found" message.
            if (dufClass.IsValidG2)
            {
                dufClasses.Add(dufClass);
            }
            else
            {
                Console.WriteLine("Invalid duf? " + InputPath);
            }

            await ProcessDufsAsync();
        }

        /// <summary>
        /// Intialize manager to overared DAZ install and Gather assets from a .zip
        /// </summary>
        /// <returns></returns>
        private async Task StartAsyncZip(ZipArchive zip)
        {
            // The finally block disposes the input archive after processing, whether it succeeded
            // or failed.
            try
            {
                dufZip = zip;
                //Gather dufs
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    Console.WriteLine(entry.FullName + " " + Path.GetPathRoot(entry.FullName));
                    // Every entry name is gathered before any .duf is parsed, so each DufClass
                    // sees the complete list.
                    paths.Add(entry.FullName);
                }

                // Case-insensitive filter; ToList takes a snapshot of the matching names before
                // the loop runs.
                foreach (string path in paths.Where(x => x.EndsWith(".duf", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    ZipArchiveEntry? entry = zip.GetEntry(path);

                    // The entry is copied into memory before DazReader parses it.
                    using (var memstream = new MemoryStream())
                    {
                        using (Stream s = entry.Open())
                            s.CopyTo(memstream);
                        JObject? dufContent = DazReader.SafeReadText(memstream);

                        var dufClass = new DufClass(this, dufContent, path, paths);
                        if (dufClass.IsValidG2)
                        {
                            dufClasses.Add(dufClass);
                        }
                        else
                        {
                            Console.WriteLine("Invalid duf? " + path);
                        }
                    }

                }

                // Processing runs while dufZip is still open, because texture, morph and thumbnail
                // reads all go through it.
                await ProcessDufsAsync();

            }
            catch (Exception e)
            {
                // Errors are written to the file log and to the UI, and are not rethrown.
                Log.Write("CRITICAL FAILURE in AsyncZip", e);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    alreadyWritenFiles.Insert(0, "CRITICAL FAILURE in AsyncZip" + e.Message);
                }));
            }
            finally
            {
                zip.Dispose();
            }
         }

        /// <summary>
        /// Process DufClasses and grab all texture and morph assets
        /// </summary>
        /// <returns></returns>
        private async Task ProcessDufsAsync()
        {
            try
            {
                // An empty list means no valid Genesis 2 file was found; only a message is posted.
                if (dufClasses.Count > 0)
                {
                    //Create streams to eventually build the .var file
                    varStream = new MemoryStream();
                    // leaveOpen is true, so varStream survives when varZip is disposed.
                    // SaveMemoryStreamAsZip relies on that when it copies the finished bytes.
                    varZip = new ZipArchive(varStream, ZipArchiveMode.Update, true);

                    JObject? presetBase;
                    // Templates are opened relative to the current working directory. presetBase
                    // and saveO are shared by every DufClass, and the store methods deep-clone
                    // them before making changes.
                    using (StreamReader file = File.OpenText(".\\Assets\\Preset_Skin.vap"))
                    using (JsonTextReader reader = new JsonTextReader(file))
                    {
                        presetBase = (JObject)JToken.ReadFrom(reader);
                    }

                    JObject? saveO;
                    using (StreamReader file = File.OpenText(".\\Assets\\Save.json"))
                    using (JsonTextReader reader = new JsonTextReader(file))
                    {
                        saveO = (JObject)JToken.ReadFrom(reader);
                    }

                    // Order matters. Textures are written before the save file because
                    // IsAssetInCreatedVAR checks the log for them. Meta is written after the loop
                    // because it lists whatever varZip holds at that moment.
                    foreach (DufClass dufClass in dufClasses)
                    {
                        //Store textures
                        foreach (Asset asset in dufClass.textureAssets)
                        {
                            // The overload is chosen by source: zip entries in dufZip, or files on
                            // disk.
                            if (IsZip)
                                await CopyFromSourceFileAsync(dufZip, asset);
                            else
                                await CopyFromSourceFileAsync(asset);
                        }

                        //Convert dsf to vmi
                        await AddRefMorphAsync(dufClass.morphAssets);
                        foreach (Asset asset in dufClass.morphAssets)
                        {
                            await ConvertDSFToVMIAsync(asset);
                        }

                        //Thumbnail
                        if (dufClass.thumbNail != null)
                            await StoreThumbnailAsync(dufClass.thumbNail);

                        if (dufClass.apperanceThumbnail != null)
                            await StoreThumbnailAsync(dufClass.apperanceThumbnail);

                        //Appearance or Skin
                        await StoreVAMSaveFileAsync(dufClass, saveO);
                        await StoreSkinPresetAsync(dufClass, presetBase);

                    }

                    //Store Meta
                    StoreMetaJsonAsync();

                    // Disposes varZip to finish the archive and writes the bytes out to disk.
                    SaveMemoryStreamAsZip(varStream);

                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        alreadyWritenFiles.Insert(0, "FINISHED saving VAR");
                    }));


                    // Both objects were already disposed in SaveMemoryStreamAsZip; a second
                    // Dispose has no further effect.
                    varZip.Dispose();
                    varStream.Dispose();
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        alreadyWritenFiles.Insert(0, "No Genesis 2 files found.\nOnly the G2 figure generation is supported");
                        
                    }));
                }

            }
            catch (Exception e)
            {
                // Any failure ends the run without writing the .var file, since
                // SaveMemoryStreamAsZip is never reached.
                Log.Write("CRITICAL FAILURE in ProcessDuf", e);

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    alreadyWritenFiles.Insert(0, "CRITICAL FAILURE in ProcessDuf " + e.Message);
                }));
            }
        }
        /// <summary>
        /// Fills the meta.json template with the creator and package names, prefixes the
        /// description and lists every entry in varZip. meta.json itself is added afterwards, so it
        /// does not appear in its own content list.
        /// </summary>
        private async void StoreMetaJsonAsync()
        {
            //Grab the meta base
            //Insert CreatorName
            //Insert CharacterName
            //Insert Paths
            //Write file to stream
            JObject? meta;
            using (StreamReader file = File.OpenText(".\\Assets\\meta.json"))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                meta = (JObject)JToken.ReadFrom(reader);
            }
            meta["creatorName"] = CreatorName;
            meta["packageName"] = CharacterName;

            // Reads the template's existing description so the generated notice can be placed in
            // front of it.
            string desc = meta["description"].Value<string>();
            meta["description"] = "This VAR was generated with Daz to VAM. All rights belong to the original Daz source. " + desc;

            var contentList = (JArray)meta.SelectToken("contentList");

            foreach (var file in varZip.Entries)
            {
                contentList.Add(file.FullName);
            }

            var metaStream = ToMemoryStream(meta);
            // Stored at the archive root.
            AddZipEntry(metaStream, @"meta.json");
        }

        /// <summary>
        /// Copies a thumbnail into the package. PNG images are re-encoded as JPEG at quality 100
        /// and given a .jpg name. For example, a saveThumb whose dazPath ends "JoLisa.duf.png",
        /// with CharacterName "Lisa", becomes "Saves/scene/Lisa.jpg".
        /// </summary>
        private async Task StoreThumbnailAsync(Asset asset)
        {
            string filePath = GetFilePath(asset);

            MemoryStream memStreamOut = new MemoryStream();
            if (IsZip)
            {
                // In zip mode the image is read from the entry named by sourcePath; in directory
                // mode it is read from dazPath.
                ZipArchiveEntry? thumbEntry = dufZip.GetEntry(asset.sourcePath);

                if (filePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream s = thumbEntry.Open())
                    using (Image imageOut = Image.Load(s))
                    {
                        JpegEncoder encoder = new JpegEncoder();
                        encoder.Quality = 100;

                        imageOut.SaveAsJpeg(memStreamOut, encoder);
                    }
                    filePath = Path.ChangeExtension(filePath, "jpg");
                }
                else
                {
                    using (Stream s = thumbEntry.Open())
                        s.CopyTo(memStreamOut);
                }
            }
            else //directory
            {
                // In directory mode a thumbnail with no dazPath is skipped without logging
                // anything.
                if (asset.dazPath == null) return;

                if (filePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    using (Image imageOut = Image.Load(asset.dazPath))
                    {
                        JpegEncoder encoder = new JpegEncoder();
                        encoder.Quality = 100;

                        imageOut.SaveAsJpeg(memStreamOut, encoder);
                    }
                    filePath = Path.ChangeExtension(filePath, "jpg");
                }
                else
                {
                    using (FileStream thumbFile = File.OpenRead(asset.dazPath))
                    {
                        thumbFile.CopyTo(memStreamOut);
                    }
                }
            }
            

            // The stream position is left at its end, but AddZipEntry uses MemoryStream.WriteTo,
            // which writes the whole buffer anyway.
            AddZipEntry(memStreamOut, filePath);
        }

        /// <summary>
        /// Finds dependent morphs and extracts the .dsf, then adds to the list
        /// </summary>
        /// <param name="morphAssets"></param>
        /// <returns></returns>
        private async Task AddRefMorphAsync(List<Asset> morphAssets)
        {
            try
            {
                //Extract referenced dependent morphs
                //Add these morphs to our morphlist
                List<Asset> addAssets = new List<Asset>();
                // New morphs are collected in addAssets because adding to morphAssets while
                // enumerating it would throw.
                foreach (Asset asset in morphAssets)
                {
                    // In zip mode sourcePath names an archive entry, not a file on disk.
                    JObject? json;
                    if (IsZip)
                    {
                        // A zip-mode morph with no entry name is skipped.
                        if (asset.sourcePath == null) continue;
                        ZipArchiveEntry? entry = dufZip.GetEntry(asset.sourcePath);
                        using (var memstream = new MemoryStream())
                        {
                            using (Stream s = entry.Open())
                                s.CopyTo(memstream);
                            json = DazReader.SafeReadText(memstream);
                        }
                    }
                    else
                        json = DazReader.SafeReadText(asset.sourcePath);

                    JObject modifier_library = null;
                    // Only the first modifier in modifier_library is examined.
                    if (json != null && json["modifier_library"] != null)
                        modifier_library = (JObject)json["modifier_library"][0];

                    if (modifier_library != null)
                    {
                        string id = (string)modifier_library["id"];
                        if (modifier_library["formulas"] != null)
                        {
                            foreach (JObject formula in (JArray)modifier_library["formulas"])
                            {
                                // Formula outputs are URL-encoded, so they are unescaped before
                                // the regex runs.
                                string output = Uri.UnescapeDataString((string)formula["output"]);

                                //Analyse yhe "output" part of DSF morph and get the morph target
                                Match m = dsfOutputRX.Match(output);
                                string path = m.Groups["path"].Value;
                                string target = m.Groups["target"].Value;
                                string operation = m.Groups["operation"].Value;
                
                                //We encounter duf files where the output path is blank
                                if (string.IsNullOrEmpty(path))
                                {
                                    Log.Write("Morph asset does not have a proper path defined. Will attempt to fix. Asset source " + asset.name + " problem reference " + target);
                                    // Example: dazPath "data\DAZ\Morphs\Body.dsf" and target
                                    // "Arms" give "data/DAZ/Morphs/Arms.dsf".
                                    path = Path.GetDirectoryName(asset.dazPath).Replace('\\', '/') + "/" + target + ".dsf";
                                }

                                // Keeps only "value" operations that target a different morph than
                                // this modifier's own id and that have a path.
                                if (operation == "value" && target != id && !string.IsNullOrEmpty(path))
                                {
                                    // The weight is the val of the second element in the formula's
                                    // operations array.
                                    float weight = (float)formula["operations"][1]["val"];
                                    Asset morphAsset = new Asset(target, path, paths, AssetType.morph, weight);
                                    addAssets.Add(morphAsset);
                                }
                            }
                        }
                    }
                }

                //Make sure we have no duplicates inside this loop
                foreach (Asset asset in addAssets)
                {
                    // A candidate whose dazPath matches any morph already in the list is skipped.
                    // Because accepted candidates join morphAssets immediately, repeats within
                    // addAssets are also dropped.
                    if (!morphAssets.All(x => x.dazPath != asset.dazPath))
                    {
                        continue;
                    }

                    morphAssets.Add(asset);
                }
            }
            catch (Exception e)
            {
                // An exception before the merge loop discards every dependent morph found so far
                // for this DufClass.
                Log.Write("CRITICAL FAILURE in AddRefmorphs", e);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    alreadyWritenFiles.Insert(0, "CRITICAL FAILURE in AddRefmorphs" + e.Message);
                }));
            }
        }

        /// <summary>
        /// Converts each modifier of a .dsf morph into a .vmi and .vmb pair
        /// </summary>
        /// <param name="asset"></param>
        /// <returns></returns>
        private async Task ConvertDSFToVMIAsync(Asset asset)
        {
            // Reads a .dsf from dufZip or from disk and passes each modifier to DAZMorph, which
            // produces vmi metadata JSON and binary vmb deltas.
            try
            {
                JObject? json;
                if (IsZip)
                {
                    if (asset.sourcePath == null) return;

                    ZipArchiveEntry dsfEntry = dufZip.GetEntry(asset.sourcePath);
                    MemoryStream memoryStream = new MemoryStream();
                    using (Stream s = dsfEntry.Open())
                        s.CopyTo(memoryStream);
                    json = DazReader.SafeReadText(memoryStream);
                }
                else //directory
                {
                    string? path = asset.sourcePath; 
                    if(path == null) return;

                   json = DazReader.SafeReadText(path);
                }



                JArray? modifierlib = (JArray)json["modifier_library"];

                if (modifierlib != null)
                {
                    // Every modifier maps to the same vmi/vmb names derived from the asset.
                    // AddZipEntry ignores repeated names, so only the first modifier's pair
                    // ends up in the archive.
                    foreach (JObject modifier in modifierlib)
                    {
                        // A new converter is created for each modifier, so state from one modifier
                        // never reaches the next.
                        DAZMorph converter = new DAZMorph();
                        converter.Import(modifier);

                        JObject? vmiJson = converter.GetMetaJSON();

                        MemoryStream vmbmemoryStream = new MemoryStream();
                        converter.SaveDeltasToBinaryFile(vmbmemoryStream);

                        if (vmiJson != null && converter != null && vmbmemoryStream != null)
                        {
                            // Example: dazPath ".../Arms.dsf" gives
                            // "Custom/Atom/Person/Morphs/female/Arms.vmi" and ".../Arms.vmb".
                            string vmiPath = Path.ChangeExtension(GetFilePath(asset), "vmi");
                            string vmbPath = Path.ChangeExtension(GetFilePath(asset), "vmb");

                            var vmiStream = ToMemoryStream(vmiJson);
                            AddZipEntry(vmiStream, vmiPath);
                            AddZipEntry(vmbmemoryStream, vmbPath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure affects only this morph; the caller moves on to the next asset.
                Log.Write("CRITICAL FAILURE in DSFToVMI", e);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    alreadyWritenFiles.Insert(0, "CRITICAL FAILURE in DSFToVMI" + e.Message);
                }));
            }
        }

        /// <summary>
        /// Creates a PresetSkin for a DufClass
        /// </summary>
        /// <param name="dufClass"></param>
        /// <param name="presetBase"></param>
        /// <returns></returns>
        private async Task StoreSkinPresetAsync(DufClass dufClass, JObject presetBase)
        {
            // Builds a skin preset from a deep clone of the shared template, so each DufClass
            // starts from the unmodified template.
            if (dufClass.isCharacter == false)
            {
                JObject appearance = (JObject)presetBase.DeepClone();

                JObject? geometry = (JObject)appearance["storables"].Where(x => (string)x["id"] == "geometry").FirstOrDefault();
                if (geometry != null)
                {
                    // Sets the character on the geometry storable when the template has one.
                    geometry["character"] = dufClass.character;
                }

                JObject? textures = (JObject)appearance["storables"].Where(x => (string)x["id"] == "textures").FirstOrDefault();
                foreach (var region in dufClass.textureRegions)
                {
                    //Irises are not part of the skin preset

                    string reg = region.ToLower();
                    // Renames the region "legs" to "limbs" to match the key prefix used in the
                    // preset.
                    if (reg == "legs")
                        reg = "limbs";

                    if (reg == "irises")
                        continue;

                    Asset diffuse = dufClass.GetTextureAsset(AssetType.textureDifuse, region);
                    Asset specular = dufClass.GetTextureAsset(AssetType.textureSpecular, region);
                    Asset normal = dufClass.GetTextureAsset(AssetType.textureNormal, region);

                    // Example: a diffuse asset "body_d.jpg" with creator "Jo" and character "Lisa"
                    // gives "SELF:/Custom/Atom/Person/Textures/Jo/Lisa/body_d.jpg". A region with
                    // no such asset gets an empty string.
                    textures[reg + "DiffuseUrl"] = GetFilePath(diffuse, true);
                    textures[reg + "SpecularUrl"] = GetFilePath(specular, true);
                    textures[reg + "NormalUrl"] = GetFilePath(normal, true);

                }

                var mStream = ToMemoryStream(appearance);
                // The entry name comes from GetFilePath, based on the asset type of dufPath.
                AddZipEntry(mStream, GetFilePath(dufClass.dufPath));
            }
        }

        /// <summary>
        /// Creates a PresetAppearance for a DufClass
        /// </summary>
        /// <param name="dufClass"></param>
        /// <param name="saveO"></param>
        /// <returns></returns>
        private async Task StoreAppearancePresetAsync(DufClass dufClass, JObject saveO)
        {
            // Called from StoreVAMSaveFileAsync with the already edited clone of the save, so the
            // preset carries the same storables as the scene.
            if (dufClass.isCharacter == true)
            {
                var personAtom = saveO["atoms"].Where(x => (string)x["type"] == "Person").FirstOrDefault();
                var storables = (JArray)personAtom["storables"];

                JObject appearance = new JObject();
                // Set as the string "true", not as a JSON boolean.
                appearance["setUnlistedParamsToDefault"] = "true";
                appearance.Add("storables", storables);

                var mStream = ToMemoryStream(appearance);
                string fName = Path.GetFileNameWithoutExtension(GetFilePath(dufClass.dufPath));

                // Example: when dufPath maps to "Saves/scene/Lisa.json", the preset is written to
                // "Custom/Atom/Person/Appearance/Preset_Lisa.vap".
                AddZipEntry(mStream, "Custom/Atom/Person/Appearance/Preset_" + fName + ".vap");
            }
        }

        /// <summary>
        /// Checks if an asset has been added or if if we failed to add it
        /// </summary>
        /// <param name="asset"></param>
        /// <returns></returns>
        private bool IsAssetInCreatedVAR(Asset asset)
        {
            if(asset == null)return false;

            var filename = Path.GetFileName(asset.dazPath);
            return alreadyWritenFiles.Where(x => x.EndsWith(filename, StringComparison.OrdinalIgnoreCase)).Any();
        }

        /// <summary>
        /// Creates a VaM scene save for a character DufClass
        /// </summary>
        /// <param name="dufClass"></param>
        /// <param name="saveO"></param>
        /// <returns></returns>
        private async Task StoreVAMSaveFileAsync(DufClass dufClass, JObject saveO)
        {
            // Builds the scene save for a character: morphs, texture URLs and iris settings are
            // written into the Person atom. The appearance preset and the scene file are then
            // stored.
            if (dufClass.isCharacter == true)
            {
                // The template is cloned so that each character duf starts from the unmodified
                // save.
                saveO = (JObject)saveO.DeepClone();
                JObject personAtom = (JObject)saveO.SelectToken("atoms").Where(x => (string)x["type"] == "Person").FirstOrDefault();
                JObject geometry = (JObject)personAtom.SelectToken("storables").Where(x => (string)x["id"] == "geometry").FirstOrDefault();
                geometry["character"] = dufClass.character;


                // The template's geometry storable must contain a morphs array; each morph asset
                // is appended to it.
                JArray geoMorph = (JArray)geometry["morphs"];

                //Add all of our morphs
                foreach (Asset asset in dufClass.morphAssets)
                {
                   geoMorph.Add(GetVamObject(asset));
                }

                //Write textures into Save
                JObject textures = (JObject)personAtom.SelectToken("storables").Where(x => (string)x["id"] == "textures").FirstOrDefault();
                // Adds a textures storable when the template lacks one.
                if (textures == null)
                {
                    var storables = (JArray)personAtom.SelectToken("storables");
                    JObject newtextures = new JObject();
                    newtextures["id"] = "textures";

                    storables.Add(newtextures);
                    textures = newtextures;
                }
                

                foreach (var region in dufClass.textureRegions)
                {
                    //Irises are written to their own storable

                    string reg = region.ToLower();
                    if (reg == "legs")
                        reg = "limbs";

                    Asset diffuse = dufClass.GetTextureAsset(AssetType.textureDifuse, region);
                    Asset specular = dufClass.GetTextureAsset(AssetType.textureSpecular, region);
                    Asset normal = dufClass.GetTextureAsset(AssetType.textureNormal, region);

                    // Iris textures are set only when a log line shows the file was written, so
                    // the save never points at an image the package does not contain.
                    if (reg == "irises")
                    {

                        JObject? irises = (JObject)personAtom.SelectToken("storables").Where(x => (string)x["id"] == "irises").FirstOrDefault();
                        if (irises == null)
                        {
                            irises = new JObject();
                            irises["id"] = "irises";
                            ((JArray)personAtom.SelectToken("storables")).Add(irises);
                        }

                        string diffuseuri = GetFilePath(diffuse, true);

                        if (IsAssetInCreatedVAR(diffuse))
                            irises["customTexture_MainTex"] = GetFilePath(diffuse, true);
                        if (IsAssetInCreatedVAR(specular))
                            irises["customTexture_SpecTex"] = GetFilePath(specular, true);
                        if (IsAssetInCreatedVAR(normal))
                            irises["customTexture_BumpMap"] = GetFilePath(normal, true);

                        if (diffuseuri != null)
                        {
                            irises["Specular Texture Offset"] = "-0.1263646";
                            irises["Specular Intensity"] = "1";
                            irises["Irises"] = "Color 1"; //shortcut, force Iris1 to default berfore any user input
                            // An h/s/v colour object with value 1 and zero hue and saturation,
                            // used for the three colour keys below.
                            JObject full_one = new JObject(); full_one["h"] = "0"; full_one["s"] = "0"; full_one["v"] = "1";
                            irises["Diffuse Color"] = full_one; irises["Specular Color"] = full_one; irises["Subsurface Color"] = full_one;
                        }
                    }
                    else
                    {
                        textures[reg + "DiffuseUrl"] = GetFilePath(diffuse, true);
                        textures[reg + "SpecularUrl"] = GetFilePath(specular, true);
                        textures[reg + "NormalUrl"] = GetFilePath(normal, true);
                    }
  
                }

                // Runs before the save is serialized, so the preset reflects every edit made
                // above.
                await StoreAppearancePresetAsync(dufClass, saveO);

                var stream = ToMemoryStream(saveO);
                string filename = Path.GetFileNameWithoutExtension(GetFilePath(dufClass.dufPath));
                // Example: a dufPath that maps to "Saves/scene/Lisa.json" gives the entry
                // "Saves/scene/Lisa.json".
                AddZipEntry(stream, "Saves/scene/" + filename + ".json");
            }
        }

        /// <summary>
        /// Adds an asset to the var from a .zip
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="source"></param>
        /// <returns></returns>
        private async Task CopyFromSourceFileAsync(ZipArchive? source, Asset asset)
        {
            if (asset == null || asset.sourcePath == null) return;

            // The log stores "ADDING <entry name>" lines, so this matches only a line equal to the
            // raw source path. Repeated archive names are also stopped in AddZipEntry.
            if (alreadyWritenFiles.Contains(asset.sourcePath))
                return;

            // A missing entry makes Open fail. This overload has no catch, so the exception
            // reaches ProcessDufsAsync and ends the whole run.
            ZipArchiveEntry? sourceEntry = source.GetEntry(asset.sourcePath);

            MemoryStream memStreamOut = new MemoryStream();

            using (Stream s = sourceEntry.Open())
            {
                s.CopyTo(memStreamOut);
            }

            // The destination name comes from the asset type through GetFilePath, such as the
            // texture folder for the creator and character.
            AddZipEntry(memStreamOut, GetFilePath(asset));
            return;
        }

        /// <summary>
        /// Adds an asset to the var from a directory
        /// </summary>
        /// <param name="asset"></param>
        /// <returns></returns>
        private async Task CopyFromSourceFileAsync(Asset? asset)
        {
            if (asset == null) return;

            if (alreadyWritenFiles.Contains(asset.sourcePath))
                return;

            // Unlike the zip overload, a failed file read is logged and the run continues with the
            // next asset.
            try
            {
                string? path = asset.sourcePath;
                if(path == null) return;

                MemoryStream memStreamOut = new MemoryStream();
                using (FileStream sourceFile = File.OpenRead(path))
                {
                    sourceFile.CopyTo(memStreamOut);
                }

                AddZipEntry(memStreamOut, GetFilePath(asset));
                return;
            }
            catch (Exception e)
            {
                Log.Write("Failed to copy from source file", e);
                LogMessage("Failed to copy from source file " + e.Message);
            }
            

        }

        /// <summary>
        /// Converts a jobject to a memory stream
        /// </summary>
        /// <param name="jobject"></param>
        /// <returns></returns>
        private MemoryStream ToMemoryStream(JObject jobject)
        {
            // leaveOpen on the StreamWriter keeps memStream usable after the writers are disposed.
            // Encoding.UTF8 makes the writer emit a byte order mark first.
            MemoryStream memStream = new MemoryStream();
            using (StreamWriter sw = new StreamWriter(memStream, Encoding.UTF8, 1024, true))
            using (JsonTextWriter writer = new JsonTextWriter(sw))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Formatting = Formatting.Indented;
                serializer.Serialize(writer, jobject);
                writer.Flush();
                sw.Flush();
            }
            // Rewinds so the caller reads from the start.
            memStream.Seek(0, SeekOrigin.Begin);

            return memStream;
        }

        /// <summary>
        /// Writes the final output .var zipped file to outputPath
        /// </summary>
        /// <param name="output"></param>
        private void SaveMemoryStreamAsZip(MemoryStream output)
        {
            // Uses the raw setting values, not the sanitized ones shown by VARFileName. Example:
            // "D:/out", "Jo" and "Lisa" give "D:/out/Jo.Lisa.1.var".
            string outFilePath = string.Format(@"{0}/{1}.{2}.{3}.{4}", OutputPath, CreatorName, CharacterName, 1, "var");
            // Disposing the Update-mode archive writes its entries and central directory into the
            // stream; this must happen before the bytes are copied or the file is incomplete.
            varZip.Dispose();
            using (var v = new FileStream(outFilePath, FileMode.Create))
            {
                // WriteTo copies the whole buffer, whatever the current position is.
                output.WriteTo(v);
                v.Flush();
            }

            output.Close();
        }

        /// <summary>
        /// Converts a morph asset to a vam jobject
        /// </summary>
        /// <param name="asset"></param>
        /// <returns></returns>
        private JObject GetVamObject(Asset asset)
        {
            // Produces the morph entry for the scene save: an in-package uid such as
            // "SELF:/Custom/Atom/Person/Morphs/female/Arms.vmi", the asset name, and the weight as
            // the value.
            return new JObject()
            {
                ["uid"] = GetFilePath(asset, true),
                ["name"] = asset.name,
                ["value"] = asset.value,
            };
        }

        /// <summary>
        /// Path helper to replace file names with thier creator preset
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="replace"></param>
        /// <returns></returns>
        private string ReplaceFileName(string fileName, string replace)
        {
            // Every occurrence of the base name is replaced. Example: "Old.json" with "Lisa"
            // becomes "Lisa.json". A null replacement removes the name.
            var temp = Path.GetFileNameWithoutExtension(fileName);
            fileName = fileName.Replace(temp, replace);
            return fileName;
        }


        /// <summary>
        /// Gets VaM path from an asset
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="local"></param>
        /// <returns></returns>
        private string? GetFilePath(Asset asset, bool local = false)
        {
            // A null asset gives an empty string, even when local is true.
            if (asset == null) return string.Empty;
            var type = asset.assetType;
            var file = Path.GetFileName(asset.dazPath);
            var path = string.Empty;

            switch (type)
            {
                case AssetType.character:
                    file = Path.ChangeExtension(file, "json");
                    file = ReplaceFileName(file, CharacterName);
                    path = @"Saves/scene/" + file;
                    break;
                case AssetType.saveThumb:
                    // Example: "G2F.duf.png" becomes "G2F.png" and then takes the character name.
                    file = file.Replace(".duf", "");
                    file = ReplaceFileName(file, CharacterName);
                    path = @"Saves/scene/" + file;
                    break;
                case AssetType.presetSkin:
                    file = Path.ChangeExtension(file, ".vap");
                    path = @"Custom/Atom/Person/Skin/Preset_" + file;
                    break;
                case AssetType.presetSkinThumb:
                    file = file.Replace(".duf", "");
                    path = "Custom/Atom/Person/Skin/Preset_" + file;
                    break;
                case AssetType.presetAppearance:
                    file = Path.ChangeExtension(file, ".vap");
                    path = @"Custom/Atom/Person/Appearance/Preset_" + file;
                    break;
                case AssetType.presetApperanceThumb:
                    file = file.Replace(".duf", "");
                    // Only the extension of the source is kept. Example: ".png" with character
                    // "Lisa" gives "Custom/Atom/Person/Appearance/Preset_Lisa.png".
                    path = "Custom/Atom/Person/Appearance/" + "Preset_" + CharacterName + Path.GetExtension(file);
                    break;
                case AssetType.texture:
                case AssetType.textureDifuse:
                case AssetType.textureNormal:
                case AssetType.textureSpecular:
                    // The creator and character names fill {0} and {1}, so each package keeps its
                    // textures in its own folder.
                    path = @"Custom/Atom/Person/Textures/{0}/{1}/" + file;
                    path = String.Format(path, CreatorName, CharacterName);
                    break;
                case AssetType.morph:
                    file = Path.ChangeExtension(file, "vmi");
                    // Every morph is placed under the female morph folder.
                    path = @"Custom/Atom/Person/Morphs/female/" + file;
                    break;
                default:
                    // An unlisted type produces an empty path, or just "SELF:/" when local is
                    // true.
                    break;
            }

            if (local)
                path = @"SELF:/" + path;

            return path;
        }

        /// <summary>
        /// Adds a file to the VaR archive
        /// </summary>
        /// <param name="memStreamIn"></param>
        /// <param name="zipEntryName"></param>
        private void AddZipEntry(MemoryStream memStreamIn, string zipEntryName)
        {
            // The first entry with a given name wins; later ones are dropped without any log line.
            if (varZip.Entries.Any(x => x.FullName == zipEntryName))
                return;

            using (var zipStream = varZip.CreateEntry(zipEntryName, CompressionLevel.NoCompression).Open())
            {
                memStreamIn.WriteTo(zipStream);
                memStreamIn.Close();
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // IsAssetInCreatedVAR depends on this exact log format to detect written textures.
                alreadyWritenFiles.Insert(0, "ADDING " + zipEntryName);
            }));
        }

    }
}
