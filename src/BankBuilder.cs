/*
 * Builds one audio wave container (.awc) from a folder of per-wave XML descriptions and chunk
 * files, then writes a bank properties XML beside that folder. The constructor reads the project
 * and wave-slot settings and sets up the container builder and encrypter. In doing so,
 * GetPackingType picks the load type and packing mode that every later step branches on. Run then
 * adds an optional global streaming object and one object per wave XML, each with its chunk files
 * via AddChunksforObject and AddChunk, and serialises the container. WriteBankProperties reopens
 * the written file to read sizes back into the properties, and for Bank slots it encrypts the
 * whole file last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using audAssetBuilderCommon;
using audAssetBuilderProperties;
using rage;
using rage.ToolLib;
using rage.ToolLib.Encryption;

namespace BankBuilder
{
    public class BankBuilder : BankBuildBase
    {

        //------------------------------------------------------------------------------------
        //	Private FIELDS
        //------------------------------------------------------------------------------------
        private enum LoadType
        {
            /// <summary>
            /// Parsed from the loadType attribute text of the matching wave slot, so the member
            /// names must match that text.
            /// </summary>
            Wave,
            Bank,
            Stream,
        }

        private readonly BankProperties m_bankProperties;
        private readonly mContainerBuilder m_containerBuilder;
        /// <summary>
        /// Full path of the .awc output; it is written by WriteBankProperties and, for Bank slots,
        /// encrypted in place afterwards.
        /// </summary>
        private readonly string m_containerPath;
        private readonly audProjectSettings m_projectSettings;
        private readonly bool m_isStreamingBank;
        /// <summary>
        /// Maps each wave's object name hash to the WaveProperties entry it got in
        /// m_bankProperties, so WriteBankProperties can store the built object size there.
        /// </summary>
        private readonly Dictionary<uint, WaveProperties> m_objectIndex;
        /// <summary>
        /// One of mContainer.NORMAL, OPTIMISED or STREAMING, chosen once by GetPackingType; it also
        /// decides how WriteBankProperties measures object sizes.
        /// </summary>
        private readonly int m_packingType;

        /// <summary>
        /// Set only inside GetPackingType during construction, and read by every build step
        /// afterwards.
        /// </summary>
        private LoadType m_loadType;

        /// <summary>
        /// What gets encrypted depends on the load type: DATA chunks in AddChunk for Wave slots, or
        /// the whole written file for Bank slots.
        /// </summary>
        private IEncrypter m_Encrypter;
        //=========================================================================================================
        // Constructor

        public BankBuilder(string[] args)
            : base(args)
        {
            // No separator is inserted, so OutputDirectory must already end with one; e.g. "out\\"
            // and "BANK" give "out\\BANK.awc".
            StringBuilder builder = new StringBuilder();
            builder.Append(this.OutputDirectory);
            builder.Append(this.Name);
            builder.Append(".awc");
            m_containerPath = builder.ToString();

            m_projectSettings = new audProjectSettings(this.ProjectSettingsPath);
            // The platform selected here supplies the encryption key, byte order and platform tag
            // that later calls read through GetCurrentPlatform.
            m_projectSettings.SetCurrentPlatformByTag(this.Platform);

            // Bank-level properties, filled with the global streaming object's chunk sizes, one
            // entry per wave and the container sizes, then saved as XML.
            m_bankProperties = new BankProperties();

            // Any non-zero streaming block size marks the bank as streaming; this must be set
            // before GetPackingType, which checks it against the slot's load type.
            m_isStreamingBank = (this.StreamingBlockBytes != 0);

            // Also sets m_loadType as a side effect, and must come before the builder is created
            // because the builder takes the packing type.
            m_packingType = GetPackingType();

            m_containerBuilder = new mContainerBuilder(m_packingType);

            m_objectIndex = new Dictionary<uint, WaveProperties>();

            string encryptionKey = null;
            // A key given on the command line overrides the platform's key from project settings.
            if (EncryptionKey == null)
            {
                encryptionKey = m_projectSettings.GetCurrentPlatform().EncryptionKey;
            }
            else
            {
                encryptionKey = EncryptionKey;
                Console.WriteLine(@"BankBuilder using custom encryption key");
            }

            m_Encrypter = EncrypterFactory.Create(encryptionKey);
            // Tells the container builder whether the encrypter actually encrypts, as reported by
            // IsEncrypting.
            m_containerBuilder.SetEncryptedData(m_Encrypter.IsEncrypting);
        }

        //=========================================================================================================
        // Privates

        private int GetPackingType()
        {
            // Expects InputDirectory to end with a separator ('\\' or '/'), so the last split
            // element is empty and the two before it are the group and bank folders. For example,
            // "X:\\A\\GROUP\\BANK\\" or "/a/GROUP/BANK/" gives group "GROUP" and name "GROUP\\BANK".
            var inputDirs = this.InputDirectory.ToUpper().Split('\\', '/');
            // A path with fewer than three parts makes this index negative and throws.
            string bankGroup = inputDirs[inputDirs.Length - 3];
            string bankName = bankGroup + "\\" + inputDirs[inputDirs.Length - 2];

            // Each Loadable's parent carries the loadType; a Loadable matches this bank by the
            // full "GROUP\\BANK" name, by group, by BankFolderName, or by being a leading part of
            // BankFolderName.
            var root = XDocument.Load(this.WaveSlotSettingsPath).Root;
            var loadables = root.Descendants("Loadable");

            List<string> loadTypes = new List<string>();

            foreach (var loadable in loadables)
            {
                string name = loadable.Attribute("name").Value;
                if (string.Equals(name, bankName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, bankGroup, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, this.BankFolderName, StringComparison.OrdinalIgnoreCase) ||
                    IsUnderBankFolder(name))
                {
                    loadTypes.Add(loadable.Parent.Attribute("loadType").Value);
                }
            }

            if (loadTypes.Count == 0)
            {
                throw new ApplicationException(string.Format("Bank: {0} is not associated with a wave slot", bankName));
            }
            // Several matching Loadables are accepted as long as they agree, e.g. a group entry
            // and a bank entry that both sit under Wave slots collapse to one type.
            loadTypes = loadTypes.Distinct().ToList();

            if (loadTypes.Count > 1)
            {
                throw new ApplicationException(string.Format("More than one load type associated with bank: {0}", bankName));
            }

            m_loadType = Enum<LoadType>.Parse(loadTypes[0]);

            if (m_isStreamingBank && (m_loadType != LoadType.Stream))
            {
                throw new ApplicationException(string.Format("Streaming Bank: {0} is not associated with a streaming wave slot", bankName));
            }

            // The stream branches of AddChunksforObject and WriteBankProperties expect the global
            // object that only a streaming bank adds, so a Stream slot needs a streaming bank.
            if (!m_isStreamingBank && (m_loadType == LoadType.Stream))
            {
                throw new ApplicationException(string.Format("Bank: {0} is associated with a streaming wave slot but does not stream", bankName));
            }

            // Streaming is checked first; otherwise Bank slots get OPTIMISED and Wave slots
            // NORMAL, since a non-streaming Stream slot has already thrown.
            if (m_isStreamingBank)
            {
                return mContainer.STREAMING;
            }

            if (m_loadType == LoadType.Bank)
            {
                return mContainer.OPTIMISED;
            }

            return mContainer.NORMAL;
        }

        /// <summary>
        /// Compares backslash-separated segments case-insensitively and returns true when every
        /// segment of name matches the start of BankFolderName, making name that folder or one of
        /// its parents. With BankFolderName "SFX\\GUNS\\PISTOL", "sfx\\guns" gives true,
        /// "SFX\\CARS" gives false, and any name with more segments gives false. A null or empty
        /// BankFolderName always gives false.
        /// </summary>
        private bool IsUnderBankFolder(string name)
        {
            if (!string.IsNullOrEmpty(this.BankFolderName))
            {
                var dirs = name.Split('\\');
                var bankFolderDirs = this.BankFolderName.Split('\\');

                if (dirs.Length > bankFolderDirs.Length)
                {
                    return false;
                }

                for (int i = 0; i < dirs.Length; i++)
                {
                    if (false == dirs[i].Equals(bankFolderDirs[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                return true;
            }
            return false;
        }

        //=========================================================================================================
        // BuildBase overrides

        public override void Run()
        {
            this.Build();
        }

        //=========================================================================================================
        // Privates

        private void Build()
        {
            // The global object is added before any wave; WriteBankProperties later requires its
            // id to be 0 for a streaming bank.
            if (m_isStreamingBank)
            {
                AddStreamingObject();
            }

            AddWaveObjects();
            // Must run last, because it serialises everything added so far and reads sizes back
            // from the written file.
            WriteBankProperties();
        }

        //-------------------------------------------

        private void AddStreamingObject()
        {
            // The global object is keyed by the hash of an empty name, which WriteBankProperties
            // looks up again with FindObjectId(""); AddObject returns -1 on failure.
            int identifier = m_containerBuilder.AddObject(mContainerBuilder.ComputeObjectNameHash(""));
            if (identifier == -1)
            {
                throw new System.Exception("Failed to add object " + this.Name);
            }
            // Its chunk files are named after the bank itself, e.g. "...\\BANK\\" with Name "BANK"
            // gives "...\\BANK\\BANK.data", and their sizes go into the bank-level properties
            // rather than a wave's.
            AddChunksforObject(identifier, this.InputDirectory + this.Name, m_bankProperties);
        }

        //-------------------------------------------

        private void AddWaveObjects()
        {
            DirectoryInfo dirInfo = new DirectoryInfo(this.InputDirectory);
            // Only top-level files are read; each .xml file, in any case, describes one wave, and
            // the other files are its chunks.
            FileInfo[] fileInfos = dirInfo.GetFiles();

            foreach (FileInfo fileInfo in fileInfos)
            {
                if (string.Compare(fileInfo.Extension, ".XML", true) == 0)
                {
                    WaveProperties waveProps = new WaveProperties(fileInfo.FullName);
                    string name = Path.GetFileNameWithoutExtension(waveProps.BuiltAsset.Name);
                    // The hash is stored back on the wave's BuiltAsset so the properties file
                    // records the same key the container uses.
                    uint nameHash = mContainerBuilder.ComputeObjectNameHash(name);
                    waveProps.BuiltAsset.NameHash = nameHash;

                    int identifier = m_containerBuilder.AddObject(nameHash);
                    if (identifier == -1)
                    {
                        throw new System.Exception("Failed to create object for " + waveProps.BuiltAsset.Name);
                    }

                    // Chunk files of a processed wave carry ".PROCESSED" before their extension,
                    // e.g. "KICK.PROCESSED.data", so the base path is extended to match.
                    if (fileInfo.FullName.ToUpper().Contains(".PROCESSED"))
                    {
                        name += ".PROCESSED";
                    }

                    AddChunksforObject(identifier, this.InputDirectory + name, waveProps.BuiltAsset);
                    // A second XML with the same name hash makes Dictionary.Add throw, unless
                    // AddObject already failed for it.
                    m_objectIndex.Add(nameHash, m_bankProperties.AddWaveProperties(waveProps.RootNode));
                }
            }
        }

        /// <summary>
        /// Adds every chunk file found for one object, each named filePathNoExt plus an extension,
        /// and records each added chunk's byte size on chunkContainer. DATA, MIDI and EDL are
        /// handled first and skipped by the generic loop. For Stream slots, those three are added
        /// only to the global object (identifier 0) at the end, so wave objects in a streaming bank
        /// get just their other chunks.
        /// </summary>
        private void AddChunksforObject(int identifier, string filePathNoExt, IChunkContainer chunkContainer)
        {
            // The file name is upper-cased because the chunk-type loop builds names from enum tags
            // and AddChunk compares upper-case extensions. The folder is kept as given, as the disk
            // may be case-sensitive.
            string fileName = Path.GetFileName(filePathNoExt);
            string folder = filePathNoExt.Substring(0, filePathNoExt.Length - fileName.Length);
            filePathNoExt = folder + fileName.ToUpper();

            //----------------------------------------------------------
            // Get the DATA chunk
            // This one needs to be encrypted, so do it separately

            
            string filePath = filePathNoExt + ".data";
            // Stream slots skip DATA here; the global object's DATA is added in the Stream block
            // at the end.
            if (File.Exists(filePath) && m_loadType != LoadType.Stream)
            {
                int chunkSize = AddChunk(filePath, identifier);
                if (chunkSize>0) chunkContainer.AddOrUpdateChunk(Chunks.TYPE.DATA.ToString(), chunkSize);
            }

            //----------------------------------------------------------

            bool waveNeedsFormatChunk = File.Exists(filePathNoExt + ".wav");

            //----------------------------------------------------------
            // Get the MIDI chunk
            var midFile = filePathNoExt + ".mid";
            // A .wav file means a FORMAT chunk is required, unless a .mid or .edl file with the
            // same name exists, which clears that requirement.
            if (File.Exists(midFile))
            {
                waveNeedsFormatChunk = false;
                if (m_loadType != LoadType.Stream)
                {
                    int chunkSize = AddChunk(midFile, identifier);
                    if(chunkSize>0) chunkContainer.AddOrUpdateChunk(Chunks.TYPE.MIDI.ToString(), chunkSize);
                }
            }

            //----------------------------------------------------------
            // Get the EDL chunk
            var edlFile = folder + fileName.ToLower() + ".edl";
            // Unlike the other chunk files, the EDL file is looked for under a lower-case name,
            // e.g. "kick.edl" rather than "KICK.edl".
            if (File.Exists(edlFile))
            {
                waveNeedsFormatChunk = false;
                if (m_loadType != LoadType.Stream)
                {
                    int chunkSize = AddChunk(edlFile, identifier);
                    if(chunkSize>0) chunkContainer.AddOrUpdateChunk(Chunks.TYPE.EDL.ToString(), chunkSize);
                }
            }

            //----------------------------------------------------------
            // Get the count-of-a-kind chunks

            bool isPCPlatform = (string.Compare(m_projectSettings.GetCurrentPlatform().PlatformTag, "PC", StringComparison.OrdinalIgnoreCase) == 0);
            bool isPS4Platform = (string.Compare(m_projectSettings.GetCurrentPlatform().PlatformTag, "PS4", StringComparison.OrdinalIgnoreCase) == 0);
            bool isXBOXONEPlatform = (string.Compare(m_projectSettings.GetCurrentPlatform().PlatformTag, "XBOXONE", StringComparison.OrdinalIgnoreCase) == 0);
            bool isPS5Platform = (string.Compare(m_projectSettings.GetCurrentPlatform().PlatformTag, "PS5", StringComparison.OrdinalIgnoreCase) == 0);
            bool isXBSXPlatform = (string.Compare(m_projectSettings.GetCurrentPlatform().PlatformTag, "XBOXSERIES", StringComparison.OrdinalIgnoreCase) == 0);
            bool foundFormatChunk = false;

            // Each Chunks.TYPE name is tried as the file extension exactly as the enum spells it,
            // e.g. a member PEAK looks for "KICK.PEAK".
            var chunkNames = Enum.GetNames(typeof(Chunks.TYPE));
            for (int i = 0; i < chunkNames.Length; ++i)
            {
                var cTag = chunkNames[i];

                filePath = filePathNoExt + "." + cTag;
                if (File.Exists(filePath))
                {
                    if (string.Compare(cTag, Chunks.TYPE.DATA.ToString(), true) != 0 &&           // already handled
                        string.Compare(cTag, Chunks.TYPE.MIDI.ToString(), true) != 0 &&           // already handled
                        string.Compare(cTag, Chunks.TYPE.EDL.ToString(), true) != 0 &&            // already handled                        
                        (cTag != Chunks.TYPE.EDIT.ToString() || new FileInfo(filePath).Length != 0) &&  // Special case, an empty EDIT chunk is skipped
                        (cTag != Chunks.TYPE.CUE.ToString() || !(isPCPlatform || isPS4Platform || isXBOXONEPlatform || isPS5Platform || isXBSXPlatform)))		  // CUE chunks are disabled on PC, PS4, XBOXONE, PS5 and XBSX
                    {

                        int chunkSize = AddChunk(filePath, identifier);
                        // AddChunk returns -1 for an empty file, so such a chunk is neither
                        // recorded nor able to satisfy the FORMAT check below.
                        if (chunkSize > 0)
                        {
                            chunkContainer.AddOrUpdateChunk(cTag.ToUpper(), chunkSize);

                            if (cTag == Chunks.TYPE.FORMAT.ToString())
                                foundFormatChunk = true;

                        }
                    }
                }
            }
            // Stream slots skip this check; e.g. a non-stream wave with KICK.wav but no
            // KICK.FORMAT, .mid or .edl stops the build.
            if (!(m_loadType == LoadType.Stream) && waveNeedsFormatChunk && !foundFormatChunk)
            {
                throw new System.Exception("Wave missing format chunk - " + filePathNoExt);
            }


            if (m_loadType == LoadType.Stream)
            {
                // Only the global object, added first by AddStreamingObject, receives DATA, MIDI
                // and EDL chunks in a streaming bank; midFile and edlFile reuse the paths built
                // above, so the EDL name is still lower-case.
                if (identifier == 0) // The global object  
                {
                    if (File.Exists(filePath = filePathNoExt + ".data"))
                    {
                        int chunkSize = AddChunk(filePath, identifier);
                        if(chunkSize > 0) chunkContainer.AddOrUpdateChunk(Chunks.TYPE.DATA.ToString(), chunkSize);
                    }
                    if (File.Exists(filePath = midFile))
                    {
                        int chunkSize = AddChunk(filePath, identifier);
                        if(chunkSize>0) chunkContainer.AddOrUpdateChunk(Chunks.TYPE.MIDI.ToString(), chunkSize);
                    }
                    if (File.Exists(filePath = edlFile))
                    {
                        int chunkSize = AddChunk(filePath, identifier);
                        if (chunkSize > 0) chunkContainer.AddOrUpdateChunk(Chunks.TYPE.EDL.ToString(), chunkSize);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a whole file, picks a chunk type from its extension and adds it to the object.
        /// Returns the file's byte length, or -1 when the file is empty or its extension names no
        /// Chunks.TYPE member; throws when the builder reports -1.
        /// </summary>
        private int AddChunk(string path, int identifier)
        {
            BinaryReader br;
            byte[] buf;

            // Disposed when the method leaves, so the early return and a failed read do not keep
            // the file open.
            using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            br = new BinaryReader(fs);
            long chunkLength = fs.Length;
            if(chunkLength == 0)
            {
                Console.WriteLine(String.Format("Warning: File {0} with 0 length", path));
                return -1;
            }
            buf = new byte[chunkLength];
            br.Read(buf, 0, (int)chunkLength);
            br.Close();
            fs.Close();

            // strip off the bank extension and get the chunktype string
            string cType = Path.GetExtension(path).ToUpper().Remove(0, 1);
            // The MIDI chunk's file ends in .mid, one letter short of its tag.
            if (cType == "MID") cType = Chunks.TYPE.MIDI.ToString();

            int chunkIndex = 0;
            bool imported = false;

            // DATA is encrypted per chunk only for Wave slots; Bank slots encrypt the whole
            // container after it is written, and Stream slots encrypt neither.
            if (string.Compare(cType, Chunks.TYPE.DATA.ToString()) == 0)
            {
                if (m_loadType == LoadType.Wave)
                {
                    buf = m_Encrypter.Encrypt(buf, true);
                }
            }

            if (string.Compare(cType, Chunks.TYPE.DATA.ToString()) == 0 ||
                string.CompareOrdinal(cType, Chunks.TYPE.MIDI.ToString()) == 0 ||
                string.CompareOrdinal(cType, Chunks.TYPE.EDL.ToString()) == 0)
            {
                // The last argument depends on load type and platform: Wave slots pass 1
                // everywhere, while other slots pass a larger value on the three Xbox tags than on
                // other platforms. These tags are compared exactly as written.
                if(this.Platform == "XBOX360" || this.Platform == "XBOXONE" || this.Platform == "XBOXSERIES")
                    chunkIndex = m_containerBuilder.AddDataChunk(identifier, mContainerBuilder.ComputeDataTypeHash(cType), buf, (uint)(m_loadType == LoadType.Wave ? 0x000001 : 0x00000800 ));
                else
                    chunkIndex = m_containerBuilder.AddDataChunk(identifier, mContainerBuilder.ComputeDataTypeHash(cType), buf, (uint)(m_loadType == LoadType.Wave ? 0x000001 : 0x000000010));
                imported = true;
            }
            else if (cType.Equals(Chunks.TYPE.EDIT.ToString()) || cType.Equals(Chunks.TYPE.LOOP.ToString()) )
            {
                chunkIndex = m_containerBuilder.AddDataChunk(identifier, mContainerBuilder.ComputeDataTypeHash(cType), buf, 0x000000004);
                imported = true;
            }
            else if (cType.Equals(Chunks.TYPE.CUE.ToString()))
            {
                chunkIndex = m_containerBuilder.AddDataChunk(identifier, mContainerBuilder.ComputeDataTypeHash(cType), buf, 0x000000010);
                imported = true;
            }
            else if (cType.Equals(Chunks.TYPE.PEAK.ToString()))
            {
                chunkIndex = m_containerBuilder.AddDataChunk(identifier, mContainerBuilder.ComputeDataTypeHash(cType), buf, 0x000000010);
                imported = true;
            }
            // Special alignment for beats, time-based markers, envelopes
            else if (cType.Equals(Chunks.TYPE.BEAT.ToString()) || cType.Equals(Chunks.TYPE.MARKERS.ToString()) || cType.Equals(Chunks.TYPE.ENVELOPES.ToString()))
            {
                chunkIndex = m_containerBuilder.AddDataChunk(identifier, mContainerBuilder.ComputeDataTypeHash(cType), buf, 0x00000004);
                imported = true;
            }
            else if (Enum.GetNames(typeof(Chunks.TYPE)).Contains(cType))
            {
                chunkIndex = m_containerBuilder.AddDataChunk(identifier, mContainerBuilder.ComputeDataTypeHash(cType), buf, 0x000000001);
                imported = true;
            }
            // chunkIndex stays 0 when no branch ran, so only a builder failure (-1) throws here.
            if (chunkIndex == -1)
            {
                throw new System.Exception($"Error adding {cType} chunk for {path}.");
            }


            // A file whose extension is no chunk type was read but not added.
            if (!imported)
            {
                return -1;
            }
            return (int)chunkLength;
        }


        //-------------------------------------------

        private void WriteBankProperties()
        {
            // The file is written in the platform's byte order, then reopened as mContainer so
            // sizes come from what was actually written.
            if (!m_containerBuilder.Serialize(m_containerPath, m_projectSettings.GetCurrentPlatform().IsBigEndian))
            {
                throw new System.Exception("Failed to serialise bank " + m_containerPath);
            }

            mContainer bankContainer = new mContainer(m_containerPath);

            if (m_loadType != LoadType.Stream)
            {
                foreach (var waveProps in m_objectIndex)
                {
                    // NORMAL packing records an object's contiguous size and other packings its
                    // data size; a zero result leaves the wave's existing Size unchanged.
                    uint objectSize = m_packingType == mContainer.NORMAL ? bankContainer.ComputeContiguousObjectSize(waveProps.Key) : bankContainer.ComputeObjectDataSize(waveProps.Key);
                    if (objectSize != 0)
                    {
                        m_objectIndex[waveProps.Key].BuiltAsset.Size = objectSize;
                    }
                }

                m_bankProperties.HeaderSize = bankContainer.GetHeaderSize();
            }
            else
            {
                // The global object added by AddStreamingObject must end up with id 0.
                int objectId = bankContainer.FindObjectId("");

                if (objectId != 0)
                {
                    throw new System.Exception(string.Format("Streaming bank {0} global object id {1} (runtime code expects 0)", m_containerPath, objectId));
                }

                int dataChunkId = bankContainer.FindDataChunkId(objectId, Chunks.TYPE.DATA.ToString());
                UInt32 chunkOffset = 0;
                UInt32 chunkDataSize = 0;
                UInt32 realDataSize = 0;
                bankContainer.GetChunkData(objectId, dataChunkId, ref chunkOffset, ref chunkDataSize, ref realDataSize);
                // For a streaming bank, the header size is the global object's DATA chunk size.
                m_bankProperties.HeaderSize = chunkDataSize;
                System.Console.WriteLine("Streaming bank, header size: {0}", chunkDataSize);
            }

            // These sizes and the MD5 below are taken before EncryptFile runs, so for Bank slots
            // they describe the unencrypted container.
            m_bankProperties.Size = bankContainer.GetSize();
            m_bankProperties.DateTime = DateTime.Now;
            m_bankProperties.MetadataSize = bankContainer.ComputeMetadataSize();
            m_bankProperties.AwcMd5 = Utility.FileMd5(m_containerPath);

            // The properties file sits beside the input folder: "...\\BANK\\" or ".../BANK/"
            // becomes "...\\BANK.xml" or ".../BANK.xml" once the trailing separator is trimmed.
            var bankPropertiesPath = this.InputDirectory.TrimEnd('\\', '/') + ".xml";
            m_bankProperties.Save(bankPropertiesPath);

            // Runs after the properties are saved and replaces the container in place with its
            // encrypted bytes.
            if (m_loadType == LoadType.Bank && m_Encrypter.IsEncrypting)
            {
                EncryptFile(m_containerPath, m_Encrypter);
            }
        }

        //------------------------------------------------

        static void EncryptFile(string inputFile, IEncrypter encrypter)
        {
            byte[] source;

            // Reads the whole file into memory, encrypts it, then overwrites the same path;
            // FileMode.Create truncates the old contents first.
            using (FileStream fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
            {
                source = new byte[fs.Length];
                fs.Read(source, 0, (int)fs.Length);
                fs.Close();
            }

            source = encrypter.Encrypt(source, true);

            using (FileStream dest = new FileStream(inputFile, FileMode.Create, FileAccess.Write))
            {
                dest.Write(source, 0, source.Length);
                dest.Close();
            }
        }

    }
}
