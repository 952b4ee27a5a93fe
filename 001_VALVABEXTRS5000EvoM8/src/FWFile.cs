using System;
using System.Collections.Generic;
using System.IO;

namespace VALVABEX.TRS5000EvoM8
{
    // A firmware file, loaded and split into blocks that each fit in one M8 frame's payload
    // together with the block header that the main window puts before them.
    public class FWFile
    {
        public const int BLOCK_SIZE = 1024;

        protected List<byte[]> blocks = new List<byte[]>();

        public string FWFilePath { get; protected set; }

        // The folder the file dialog opens in, where downloaded files also go.
        public string ProgramDataPath { get; set; }

        public FWFile()
        {
            FWFilePath = "";
            ProgramDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALVABEX", "TRS5000EvoM8");
        }

        public int NumBlocks
        {
            get { return blocks.Count; }
        }

        public byte[] GetBlock(int index)
        {
            return blocks[index];
        }

        public void SetFile(string path)
        {
            FWFilePath = path;
        }

        public bool ValidFile()
        {
            return !string.IsNullOrEmpty(FWFilePath) && File.Exists(FWFilePath);
        }

        public bool LoadFile()
        {
            UnloadFile();
            byte[] content;
            try
            {
                content = File.ReadAllBytes(FWFilePath);
            }
            catch (Exception)
            {
                return false;
            }
            for (int pos = 0; pos < content.Length; pos += BLOCK_SIZE)
            {
                byte[] block = new byte[Math.Min(BLOCK_SIZE, content.Length - pos)];
                Array.Copy(content, pos, block, 0, block.Length);
                blocks.Add(block);
            }
            return blocks.Count > 0;
        }

        public void UnloadFile()
        {
            blocks.Clear();
        }
    }
}
