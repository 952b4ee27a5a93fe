/*
 * Tests file loading and the update check against real files in a per-test temporary directory.
 * The firmware file is split into blocks and then unloaded. The text file is found by language and
 * firmware version. A key=value update list is compared with the software, firmware and cloner
 * versions in use. Missing files are checked too: each check should fail on them without throwing.
 */
using System;
using System.IO;
using System.Linq;
using VALVABEX.TRS5000EvoM8;
using Xunit;

public class FilesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own
    /// directory, which Dispose deletes with all its contents.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("trs").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void FirmwareFileIsSplitIntoFrameBlocks()
    {
        // (byte)i wraps every 256 values, so the bytes differ across block boundaries and the
        // concatenation check catches shifted or reordered blocks.
        byte[] content = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(dir, "fw.bin"), content);
        var fw = new FWFile();
        fw.SetFile(Path.Combine(dir, "fw.bin"));
        Assert.True(fw.ValidFile());
        Assert.True(fw.LoadFile());
        Assert.Equal(3, fw.NumBlocks);
        Assert.Equal(content, fw.GetBlock(0).Concat(fw.GetBlock(1)).Concat(fw.GetBlock(2)));
        // With 3 blocks and a 452-byte last block, the first two blocks together hold 2500 − 452 =
        // 2048 bytes.
        Assert.Equal(452, fw.GetBlock(2).Length);
        fw.UnloadFile();
        Assert.Equal(0, fw.NumBlocks);

        // The same object is reused after UnloadFile; a path with no file behind it fails both
        // ValidFile and LoadFile.
        fw.SetFile(Path.Combine(dir, "missing.bin"));
        Assert.False(fw.ValidFile());
        Assert.False(fw.LoadFile());
    }

    [Fact]
    public void TextFileIsPickedByLanguageAndFirmwareVersion()
    {
        // The name joins the version and language later given to SetFile, and the file is looked
        // up under ProgramDataPath.
        File.WriteAllBytes(Path.Combine(dir, "Text_2.1_IT.bin"), new byte[10]);
        var text = new FWTextFile { ProgramDataPath = dir };
        text.SetFile("IT", "2.1");
        Assert.True(text.ValidFile());
        Assert.True(text.LoadFile());
        Assert.Equal(1, text.NumBlocks);
        text.SetFile("DE", "2.1");
        Assert.False(text.ValidFile());
    }

    [Fact]
    public void UpdateCheckComparesTheListWithVersionsInUse()
    {
        string list = Path.Combine(dir, "updates.txt");
        File.WriteAllText(list, "SoftwareVersion=1.3.0\nSoftwareUrl=file:///srv/TRS5000EvoM8-1.3.0.exe\n"
            + "FirmwareVersion=2.1\nFirmwareUrl=file:///srv/fw-2.1.bin\nClonerVersion=0.9\n");
        // The firmware version in use comes from this static global and not from a Check argument,
        // so it is set before Check runs.
        Global.sFWVersion = "2.1";
        var check = new UpdateCheck(new Uri(list).AbsoluteUri, dir);
        // 1.3.0 is above 1.2.5, so the software counts as new; cloner 0.9 is above 0.8, but the
        // list gives no cloner URL.
        Assert.True(check.Check("1.2.5", "0.8"));
        Assert.True(check.isNewSoftware);
        Assert.Equal("file:///srv/TRS5000EvoM8-1.3.0.exe", check.SoftwareUrl);
        // NewSWName is the last path segment of SoftwareUrl.
        Assert.Equal("TRS5000EvoM8-1.3.0.exe", check.NewSWName);
        Assert.False(check.isNewFirmware);          // same version
        Assert.False(check.isNewCloner);            // no URL in the list
        Assert.Equal(dir + Path.DirectorySeparatorChar, check.FilesPath);

        // A list file that doesn't exist makes Check return false.
        Assert.False(new UpdateCheck(new Uri(Path.Combine(dir, "none.txt")).AbsoluteUri, dir).Check("1.0", "1.0"));
    }
}
