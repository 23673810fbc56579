// Stand-in for the asset builder common library's BankBuildBase: reads the command line and runs
// the build. Written from its callers in src/.
using System;
using System.Collections.Generic;

namespace audAssetBuilderCommon
{
    public abstract class BankBuildBase
    {

        //------------------------------------------------------------------------------------
        //	Private FIELDS
        //------------------------------------------------------------------------------------
        private static readonly string[] s_requiredFlags =
            { "-input", "-output", "-name", "-projectSettings", "-platform", "-waveSlotSettings" };

        private static readonly string[] s_optionalFlags = { "-bankFolder", "-streamingBlockBytes", "-encryptionKey" };

        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        //=========================================================================================================
        // Constructor

        protected BankBuildBase(string[] args)
        {
            // Arguments come as flag/value pairs; values are kept exactly as given.
            for (int i = 0; i < args.Length; i += 2)
            {
                if (Array.IndexOf(s_requiredFlags, args[i]) < 0 && Array.IndexOf(s_optionalFlags, args[i]) < 0)
                {
                    throw new ApplicationException("Unknown argument: " + args[i]);
                }
                if (i + 1 >= args.Length)
                {
                    throw new ApplicationException("Missing value for argument: " + args[i]);
                }
                m_values[args[i]] = args[i + 1];
            }

            foreach (string flag in s_requiredFlags)
            {
                if (!m_values.ContainsKey(flag))
                {
                    throw new ApplicationException("Missing required argument: " + flag);
                }
            }

            if (m_values.TryGetValue("-streamingBlockBytes", out string blockBytes))
            {
                StreamingBlockBytes = int.Parse(blockBytes);
            }
        }

        //=========================================================================================================
        // Properties

        public string InputDirectory => m_values["-input"];
        public string OutputDirectory => m_values["-output"];
        public string Name => m_values["-name"];
        public string ProjectSettingsPath => m_values["-projectSettings"];
        public string Platform => m_values["-platform"];
        public string WaveSlotSettingsPath => m_values["-waveSlotSettings"];
        public string BankFolderName => m_values.GetValueOrDefault("-bankFolder");
        public string EncryptionKey => m_values.GetValueOrDefault("-encryptionKey");

        /// <summary>0 when not given, which marks a bank that does not stream.</summary>
        public int StreamingBlockBytes { get; }

        //=========================================================================================================
        // Build

        public void Execute()
        {
            Run();
        }

        public abstract void Run();
    }
}
