/*
 * Each test gets a fresh temporary folder and points AVRUSB_DEVICE_IMAGE at an image file inside
 * it. The ATMega16 class writes its flash to that file when the CRC low byte is read. Program sets
 * the chosen file through reflection, clicks the button, then pumps messages until the status
 * shows the outcome. The captions list records every box answered during the test, so asserts can
 * check which messages appeared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MellaNex;
using NUnit.Framework;

/// <summary>
/// Drives Form1 as a user does: a chosen file, LS7 or LS8 checked, Program clicked. A timer answers
/// every message box with Yes or OK and records its caption.
/// </summary>
[TestFixture, Apartment(ApartmentState.STA)]
public class Form1Tests
{
    string dir, image;
    Form1 form;
    readonly List<string> captions = new List<string>();
    System.Windows.Forms.Timer closer;

    [SetUp]
    public void SetUp()
    {
        // A GUID name keeps each test's folder separate.
        dir = Path.Combine(Path.GetTempPath(), "mellanex" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        image = Path.Combine(dir, "image.bin");
        // The variable is set before the form is created and shown.
        Environment.SetEnvironmentVariable("AVRUSB_DEVICE_IMAGE", image);
        captions.Clear();
        form = new Form1();
        form.Show();
        // A WinForms timer also ticks inside a message box's modal loop, so open boxes get
        // answered.
        closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (s, e) => AnswerBoxes();
        closer.Start();
    }

    [TearDown]
    public void TearDown()
    {
        closer.Dispose();
        if (!form.IsDisposed) form.Close();
        Directory.Delete(dir, true);
    }

    void AnswerBoxes()
    {
        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
        {
            Button button = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Yes" || b.Text == "OK");
            // The Tag marks a box as answered, so it is recorded once even if it is still open at
            // the next tick.
            if (button == null || ReferenceEquals(box.Tag, captions)) continue;
            box.Tag = captions;
            captions.Add(box.Text);
            // The click is posted, so this tick handler returns before the box closes.
            box.BeginInvoke(new Action(button.PerformClick));
        }
    }

    T Field<T>(string name)
    {
        return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    string Program(string model, string file)
    {
        // Sets the private file name directly, bypassing the file dialog, and mirrors it into the
        // text box.
        typeof(Form1).GetField("mLogFileName", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, file);
        Field<TextBox>("txtLogFile").Text = file;
        Field<RadioButton>(model).Checked = true;
        Field<Button>("cmdProg").PerformClick();
        TextBox status = Field<TextBox>("txtStatus");
        DateTime end = DateTime.Now.AddSeconds(60);
        // Waits only once a confirmation box has been answered, until the status begins with
        // "Program" or 60 seconds pass. Errors answered during the click return at once.
        while (captions.Any(c => c.EndsWith("Confirmation")) && !status.Text.StartsWith("Program") && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        // After a device error the form is disposed, so an empty status is returned.
        return form.IsDisposed ? "" : status.Text;
    }

    /// <summary>
    /// Writes the image as the .ufp hex text: each byte bit-reversed, 16 bytes a line, then the tail.
    /// </summary>
    string UfpFile(byte[] data, string tail)
    {
        var text = new StringBuilder();
        for (int i = 0; i < data.Length; i++)
        {
            text.Append(Form1.SwapByte(data[i]).ToString("x2"));
            // A line break follows every 16th byte, at i = 15, 31 and so on.
            if (i % 16 == 15) text.Append("\r\n");
        }
        string path = Path.Combine(dir, "fw.ufp");
        File.WriteAllText(path, text + tail, Encoding.ASCII);
        return path;
    }

    static byte[] Data(int length)
    {
        var data = new byte[length];
        // Seeding with the length makes equal lengths give equal data.
        new Random(length).NextBytes(data);
        return data;
    }

    /// <summary>
    /// The CRC-16 of the LS8 file's tail: polynomial 0x1021 over each byte's bits from bit 7 down,
    /// computed here in its reflected form.
    /// </summary>
    static int Crc(byte[] data)
    {
        int crc = 0;
        foreach (byte b in data)
            for (int bit = 0x80; bit != 0; bit >>= 1)
                crc = ((crc & 1) != 0) != ((b & bit) != 0) ? (crc >> 1) ^ 0x8408 : crc >> 1;
        return crc;
    }

    static string CrcTail(int crc)
    {
        // High byte first, each bit-reversed: crc 0x1234 gives "482c".
        return Form1.SwapByte((byte)(crc >> 8)).ToString("x2") + Form1.SwapByte((byte)crc).ToString("x2");
    }

    [Test]
    public void Ls8FileIsProgrammed()
    {
        byte[] data = Data(960960);
        string status = Program("LS8", UfpFile(data, CrcTail(Crc(data))));
        Assert.That(status, Does.StartWith("Program Successful"));
        Assert.That(captions, Is.EqualTo(new[] { "LS8 Programming Confirmation", "Program complete" }));
        Assert.That(File.ReadAllBytes(image), Is.EqualTo(data));
    }

    [Test]
    public void Ls7FileIsProgrammedWithZeroPadding()
    {
        byte[] data = Data(480148);
        string status = Program("LS7", UfpFile(data, "\r\n"));
        Assert.That(status, Does.StartWith("Program Successful"));
        // 480148 data bytes plus 332 zeros make 480480 bytes.
        Assert.That(File.ReadAllBytes(image), Is.EqualTo(data.Concat(new byte[332])));
    }

    [Test]
    public void Ls8FileWithWrongCrcIsRefused()
    {
        byte[] data = Data(960960);
        // Flipping the CRC's low bit must make the file be refused.
        Program("LS8", UfpFile(data, CrcTail(Crc(data) ^ 1)));
        Assert.That(captions, Is.EqualTo(new[] { "Incorrect CRC" }));
        Assert.That(File.Exists(image), Is.False);
    }

    [Test]
    public void FileOfWrongSizeOrModelIsRefused()
    {
        Program("LS8", UfpFile(Data(100), ""));
        // A file of LS7 size is refused when LS8 is chosen.
        Program("LS8", UfpFile(Data(480148), "\r\n"));
        Assert.That(captions, Is.EqualTo(new[] { "Error", "Error" }));
        Assert.That(Field<TextBox>("txtLogFile").Text, Is.Empty);
        Assert.That(File.Exists(image), Is.False);
    }

    [Test]
    public void UnreadableFileIsReportedAndProgramCanBeRetried()
    {
        Program("LS8", Path.Combine(dir, "gone.ufp"));
        Assert.That(captions, Is.EqualTo(new[] { "Error" }));
        Assert.That(Field<Button>("cmdProg").Enabled, Is.True);
    }

    [Test]
    public void WorkerFailureIsShownAsFailure()
    {
        // The image path lies in a folder that doesn't exist, so writing the image fails.
        Environment.SetEnvironmentVariable("AVRUSB_DEVICE_IMAGE", Path.Combine(dir, "nodir", "image.bin"));
        byte[] data = Data(960960);
        Assert.That(Program("LS8", UfpFile(data, CrcTail(Crc(data)))), Does.StartWith("Program Fail"));
    }

    [Test]
    public void MissingDeviceIsReportedAndClosesTheForm()
    {
        // With no variable set, IsOpen returns false.
        Environment.SetEnvironmentVariable("AVRUSB_DEVICE_IMAGE", null);
        Program("LS8", UfpFile(Data(16), ""));
        Assert.That(captions, Is.EqualTo(new[] { "Device Error" }));
        Assert.That(form.IsDisposed, Is.True);
    }
}
