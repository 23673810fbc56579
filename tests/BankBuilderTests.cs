/*
 * Each test builds a bank from small files written into a fresh temporary folder, runs BankBuilder
 * as Program.cs does, and checks the result in two places: the .awc, opened through mContainer and
 * read at the chunk offsets it reports, and the properties XML. Most chunk files hold their own
 * file name, so a chunk's recorded size can be checked by counting letters. Chunks are decrypted
 * with the same encrypter the builder uses, because counter mode undoes itself. The fixture's
 * constructor and Dispose create and remove the folder around each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using rage;
using rage.ToolLib;
using rage.ToolLib.Encryption;
using Xunit;

namespace BankBuilder.Tests
{
    /// <summary>
    /// Each test builds a bank in a folder of its own, runs the builder as Program.cs does and
    /// reads back the .awc and the properties XML. The mixed-case folder checks that chunk files
    /// are found on a case-sensitive disk.
    /// </summary>
    public class BankBuilderTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder. The
        /// trailing slash lets the paths below be joined by plain concatenation.
        /// </summary>
        private readonly string m_root = Directory.CreateTempSubdirectory("bank").FullName + "/";
        private string Bank => m_root + "Sfx/Weapons/";
        private string AwcPath => m_root + "WEAPONS.awc";

        public BankBuilderTests()
        {
            Directory.CreateDirectory(Bank);
            // PC carries a key, so its banks are encrypted. PS3 is big-endian and has no key, so
            // the tests expect its data to stay plain.
            File.WriteAllText(m_root + "project.xml",
                "<ProjectSettings><Platform tag='PC' encryptionKey='secret'/><Platform tag='PS3' bigEndian='true'/></ProjectSettings>");
        }

        public void Dispose()
        {
            Directory.Delete(m_root, true);
        }

        //-------------------------------------------

        private void Slots(string slots)
        {
            File.WriteAllText(m_root + "slots.xml", "<WaveSlotSettings>" + slots + "</WaveSlotSettings>");
        }

        private void Slot(string loadType)
        {
            // The loadable names the bank folder's last two parts, in upper case while the folder
            // itself is mixed case. The SlotRules rows show that the tests expect case to be
            // ignored in this match.
            Slots("<S loadType='" + loadType + "'><Loadable name='SFX\\WEAPONS'/></S>");
        }

        /// <summary>A file in the bank folder; its content is its name unless given.</summary>
        private void Write(string fileName, string content = null)
        {
            File.WriteAllText(Bank + fileName, content ?? fileName);
        }

        private void Wave(string name, params string[] extensions)
        {
            // The BuiltAsset element is where the tests look for the wave's nameHash, size and
            // Chunk children.
            Write(name + ".xml", "<Wave name='" + name + "'><BuiltAsset name='" + name + ".WAV'/></Wave>");
            foreach (string extension in extensions)
            {
                Write(name + extension);
            }
        }

        private XElement Build(params string[] extra)
        {
            var args = new List<string> { "-input", Bank, "-output", m_root, "-name", "WEAPONS",
                "-projectSettings", m_root + "project.xml", "-platform", "PC", "-waveSlotSettings", m_root + "slots.xml" };
            args.AddRange(extra);
            new BankBuilder(args.ToArray()).Execute();
            // The properties XML is read from beside the bank folder and named after it, not from
            // the output folder.
            return XDocument.Load(m_root + "Sfx/Weapons.xml").Root;
        }

        private string Refusal(params string[] extra)
        {
            // ThrowsAny accepts any exception type. Only its message is checked, and callers match
            // part of it with Contains.
            return Assert.ThrowsAny<Exception>(() => Build(extra)).Message;
        }

        private static XElement Asset(XElement bank, string wave)
        {
            return bank.Elements("Wave").Single(w => (string)w.Attribute("name") == wave).Element("BuiltAsset");
        }

        private static string ChunkSize(XElement owner, string chunk)
        {
            return (string)owner.Elements("Chunk").SingleOrDefault(c => (string)c.Attribute("name") == chunk)?.Attribute("size");
        }

        /// <summary>
        /// Only realSize bytes are taken from the chunk's offset, so alignment padding is left out.
        /// A null key gives the plain encrypter, which returns the bytes unchanged.
        /// </summary>
        private static string ChunkText(byte[] awc, mContainer container, string objectName, string type, string key = null)
        {
            int objectId = container.FindObjectId(objectName);
            uint offset = 0, size = 0, realSize = 0;
            container.GetChunkData(objectId, container.FindDataChunkId(objectId, type), ref offset, ref size, ref realSize);
            byte[] bytes = awc.AsSpan((int)offset, (int)realSize).ToArray();
            // Counter mode: encrypting with the same key again gives the plain bytes back.
            return Encoding.UTF8.GetString(EncrypterFactory.Create(key).Encrypt(bytes, true));
        }

        //=========================================================================================================
        // One test a job

        [Fact]
        public void WaveSlotBankIsPackedNormallyWithEachDataChunkEncrypted()
        {
            Slot("Wave");
            Wave("GUNSHOT", ".data", ".FORMAT", ".PEAK");
            Wave("RELOAD", ".data", ".FORMAT");
            Write("GUNSHOT.LOOP", "");
            XElement bank = Build();
            // The empty chunk file is skipped and closed again: nothing else holds it open.
            new FileStream(Bank + "GUNSHOT.LOOP", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            byte[] awc = File.ReadAllBytes(AwcPath);
            var container = new mContainer(AwcPath);
            // Offset 4 is the packing type, the second uint32 of the header.
            Assert.Equal(mContainer.NORMAL, BitConverter.ToInt32(awc, 4));
            // DATA must be decrypted with the PC key, but FORMAT reads back without one. In a Wave
            // slot only DATA chunks are encrypted.
            Assert.Equal("GUNSHOT.data", ChunkText(awc, container, "GUNSHOT", "DATA", "secret"));
            Assert.Equal("RELOAD.FORMAT", ChunkText(awc, container, "RELOAD", "FORMAT"));

            XElement gunshot = Asset(bank, "GUNSHOT");
            uint hash = mContainerBuilder.ComputeObjectNameHash("GUNSHOT");
            Assert.Equal(hash, (uint)gunshot.Attribute("nameHash"));
            // The empty GUNSHOT.LOOP gives no LOOP chunk, and the order follows the one the test
            // expects. PEAK's 12 is the length of "GUNSHOT.PEAK".
            Assert.Equal(new[] { "DATA", "FORMAT", "PEAK" }, gunshot.Elements("Chunk").Select(c => (string)c.Attribute("name")));
            Assert.Equal("12", ChunkSize(gunshot, "PEAK"));
            // The wave's size is its object's span in the container, padding included, not the sum
            // of its chunk sizes.
            Assert.Equal(container.ComputeContiguousObjectSize(hash), (uint)gunshot.Attribute("size"));
            Assert.Equal(container.GetHeaderSize(), (uint)bank.Attribute("headerSize"));
            Assert.Equal(awc.Length, (int)bank.Attribute("size"));
            Assert.Equal(Utility.FileMd5(AwcPath), (string)bank.Attribute("awcMd5"));
        }

        [Fact]
        public void BankSlotBankIsPackedOptimisedAndEncryptedWhole()
        {
            Slot("Bank");
            Wave("GUNSHOT", ".data", ".FORMAT");
            XElement bank = Build();

            // The whole file is encrypted, header included, so it is decrypted first and written
            // back. Without this, mContainer could not find the magic.
            byte[] plain = EncrypterFactory.Create("secret").Encrypt(File.ReadAllBytes(AwcPath), true);
            File.WriteAllBytes(AwcPath, plain);
            var container = new mContainer(AwcPath);
            Assert.Equal(mContainer.OPTIMISED, BitConverter.ToInt32(plain, 4));
            Assert.Equal("GUNSHOT.data", ChunkText(plain, container, "GUNSHOT", "DATA"));
            // Here the wave's size is 12, the length of "GUNSHOT.data", the only DATA in the
            // object.
            Assert.Equal("12", (string)Asset(bank, "GUNSHOT").Attribute("size"));
            // The MD5 is checked against the decrypted file, so the builder must record the hash
            // of the container before encryption.
            Assert.Equal(Utility.FileMd5(AwcPath), (string)bank.Attribute("awcMd5"));
        }

        [Fact]
        public void StreamingBankKeepsItsDataInTheGlobalObject()
        {
            Slot("Stream");
            Write("WEAPONS.data");
            Write("WEAPONS.mid");
            // Lower-case, to check that the EDL chunk is still found.
            Write("weapons.edl");
            Wave("GUNSHOT", ".data", ".FORMAT");
            XElement bank = Build("-streamingBlockBytes", "2048");

            byte[] awc = File.ReadAllBytes(AwcPath);
            var container = new mContainer(AwcPath);
            Assert.Equal(mContainer.STREAMING, BitConverter.ToInt32(awc, 4));
            // The global object is the first one added, so it has id 0 and is looked up by the
            // name "".
            Assert.Equal(0, container.FindObjectId(""));
            // No key is given although PC has one: the streaming bank's DATA is expected in plain
            // form.
            Assert.Equal("WEAPONS.data", ChunkText(awc, container, "", "DATA"));
            Assert.Equal("WEAPONS.mid", ChunkText(awc, container, "", "MIDI"));
            Assert.Equal("weapons.edl", ChunkText(awc, container, "", "EDL"));
            // The wave's own DATA chunk is left out; its FORMAT is still stored under the wave.
            Assert.Equal(-1, container.FindDataChunkId(container.FindObjectId("GUNSHOT"), "DATA"));
            Assert.Equal("GUNSHOT.FORMAT", ChunkText(awc, container, "GUNSHOT", "FORMAT"));
            // The bank element carries the global DATA chunk; 12 is the length of "WEAPONS.data".
            Assert.Equal("12", ChunkSize(bank, "DATA"));
            // The global DATA chunk's size, rounded up to its 0x10 alignment.
            Assert.Equal("16", (string)bank.Attribute("headerSize"));
        }

        /// <summary>
        /// Each row gives the slot XML, the -bankFolder value, the -streamingBlockBytes value, and
        /// the expected refusal text, or null for a build that must succeed. With bank folder A\B,
        /// a loadable A covers it but A\B\C does not. Two Wave slots are accepted, while a Wave and
        /// a Bank slot are refused. A Bank slot refuses streaming, and a Stream slot refuses a bank
        /// that does not stream.
        /// </summary>
        [Theory]
        [InlineData("<S loadType='Wave'><Loadable name='sfx'/></S>", null, null, null)]
        [InlineData("<S loadType='Wave'><Loadable name='A\\B'/></S>", "A\\B", null, null)]
        [InlineData("<S loadType='Wave'><Loadable name='A'/></S>", "A\\B", null, null)]
        [InlineData("<S loadType='Wave'><Loadable name='A\\B\\C'/></S>", "A\\B", null, "is not associated with a wave slot")]
        [InlineData("<S loadType='Wave'><Loadable name='SFX'/></S><S loadType='Wave'><Loadable name='SFX\\WEAPONS'/></S>", null, null, null)]
        [InlineData("<S loadType='Wave'><Loadable name='SFX'/></S><S loadType='Bank'><Loadable name='SFX\\WEAPONS'/></S>", null, null, "More than one load type")]
        [InlineData("<S loadType='Bank'><Loadable name='SFX'/></S>", null, "2048", "is not associated with a streaming wave slot")]
        [InlineData("<S loadType='Stream'><Loadable name='SFX'/></S>", null, null, "is associated with a streaming wave slot but does not stream")]
        public void SlotRules(string slots, string bankFolder, string streamingBlockBytes, string refusal)
        {
            Slots(slots);
            var extra = new List<string>();
            // Without -bankFolder the builder takes the folder from the input path, which ends in
            // Sfx/Weapons.
            if (bankFolder != null)
            {
                extra.AddRange(new[] { "-bankFolder", bankFolder });
            }
            if (streamingBlockBytes != null)
            {
                extra.AddRange(new[] { "-streamingBlockBytes", streamingBlockBytes });
            }

            if (refusal == null)
            {
                Build(extra.ToArray());
                Assert.True(File.Exists(AwcPath));
            }
            else
            {
                Assert.Contains(refusal, Refusal(extra.ToArray()));
            }
        }

        [Theory]
        [InlineData("PC", false)]
        [InlineData("PS3", true)]
        public void PlatformRulesByteOrderAndCueChunks(string platform, bool isBigEndian)
        {
            Slot("Wave");
            Wave("GUNSHOT", ".data", ".FORMAT", ".CUE");
            XElement bank = Build("-platform", platform);

            // Reading the raw bytes as well as through mContainer lets the test look at the
            // magic's first byte directly.
            byte[] awc = File.ReadAllBytes(AwcPath);
            var container = new mContainer(AwcPath);
            // The container's magic is "AWC1" in big-endian order.
            Assert.Equal(isBigEndian, awc[0] == (byte)'A');
            // CUE chunks are kept on PS3 and left out on PC; PS3 has no key, so its data is plain.
            Assert.Equal(isBigEndian, ChunkSize(Asset(bank, "GUNSHOT"), "CUE") != null);
            // The cue chunk must be missing from both the XML and the container on PC.
            Assert.Equal(isBigEndian, container.FindDataChunkId(container.FindObjectId("GUNSHOT"), "CUE") >= 0);
            Assert.Equal("GUNSHOT.data", ChunkText(awc, container, "GUNSHOT", "DATA", isBigEndian ? null : "secret"));
        }

        [Fact]
        public void EncryptionKeyArgumentReplacesThePlatformKey()
        {
            Slot("Wave");
            Wave("GUNSHOT", ".data", ".FORMAT");
            // The argument key "other", not PC's own key, must decrypt the data.
            Build("-encryptionKey", "other");

            Assert.Equal("GUNSHOT.data", ChunkText(File.ReadAllBytes(AwcPath), new mContainer(AwcPath), "GUNSHOT", "DATA", "other"));
        }

        //=========================================================================================================
        // Chunk rules

        [Fact]
        public void WaveNeedsFormatChunkUnlessMidiStandsBesideIt()
        {
            Slot("Wave");
            Wave("GUNSHOT", ".wav", ".data");
            // The wave has DATA and a .wav file but no FORMAT chunk, so the build is refused.
            Assert.Contains("Wave missing format chunk", Refusal());

            // With a MIDI file beside the wave, the same wave builds. Its 11 is the length of
            // "GUNSHOT.mid".
            Write("GUNSHOT.mid");
            Assert.Equal("11", ChunkSize(Asset(Build(), "GUNSHOT"), "MIDI"));
        }

        [Fact]
        public void ProcessedWaveTakesItsChunksFromProcessedFiles()
        {
            Slot("Wave");
            Wave("GUNSHOT", ".data", ".FORMAT");
            // The wave is still found as GUNSHOT, by the name attribute inside its XML.
            File.Move(Bank + "GUNSHOT.xml", Bank + "GUNSHOT.PROCESSED.xml");
            Write("GUNSHOT.PROCESSED.data");
            Write("GUNSHOT.PROCESSED.FORMAT");

            XElement gunshot = Asset(Build(), "GUNSHOT");
            // 22 and 24 are the lengths of "GUNSHOT.PROCESSED.data" and
            // "GUNSHOT.PROCESSED.FORMAT". The 12-byte unprocessed files were passed over.
            Assert.Equal("22", ChunkSize(gunshot, "DATA"));
            Assert.Equal("24", ChunkSize(gunshot, "FORMAT"));
        }
    }
}
