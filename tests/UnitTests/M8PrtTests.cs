/*
 * Tests the M8 frame protocol by building frames with one M8Prt call and reading them back with
 * another. The connection request carries the user, the password and the serial. A port reply
 * yields the port, the IPv4 address and the token, while an error reply or a short reply fails. A
 * key record survives a round trip through a payload, accented text included. A key list payload
 * is read as 64-bit big-endian ids.
 */
using System;
using System.Linq;
using System.Text;
using VALVABEX.TRS5000EvoM8;
using Xunit;

public class M8PrtTests
{
    const string Serial = "0123456789ABCDEF";

    /// <summary>
    /// xUnit runs this constructor before every test, so the library is initialised before each
    /// one.
    /// </summary>
    public M8PrtTests() { M8Prt.InitM8Prt(); }

    /// <summary>
    /// Builds one frame with the given type and payload, using the 16-character serial as the
    /// address and an all-zero token, and then trims the buffer to the length BuildData reports.
    /// </summary>
    static byte[] Frame(ushort dataType, byte[] payload)
    {
        byte[] buf = new byte[M8Prt.MAX_BUFFER_SIZE], addr = Encoding.ASCII.GetBytes(Serial), token = new byte[16];
        ushort len = M8Prt.BuildData(ref buf, dataType, ref addr, 0, ref payload, 0, (ushort)payload.Length, 0, ref token, 0);
        Array.Resize(ref buf, len);
        return buf;
    }

    [Fact]
    public void ConnectionRequestCarriesUserPasswordAndSerial()
    {
        Assert.NotEqual("", M8Prt.GetLibraryVersion());
        int len = 0;
        byte[] frame = M8Prt.BuildConnectionRequest(ref len, "mario", "secret", Serial);
        Assert.Equal(frame.Length, len);
        byte err = 0xff;
        byte[] token = new byte[16];
        // UnpackData returns the frame's data type and sets err to 0 on success; GetData then
        // exposes what this call unpacked, so it must come after it.
        Assert.Equal(M8Prt.M8_PORT_REQUEST, M8Prt.UnpackData(ref frame, (ushort)len, 0, ref err, 0, ref token));
        Assert.Equal(0, err);
        var data = M8Prt.GetData();
        // The payload is 128 bytes: the user name sits at offset 0 and ends with a zero byte, and
        // the password starts at offset 64.
        Assert.Equal(128, data.Payload_Length);
        Assert.Equal("mario", Encoding.ASCII.GetString(data.Payload, 0, 5));
        Assert.Equal(0, data.Payload[5]);
        Assert.Equal("secret", Encoding.ASCII.GetString(data.Payload, 64, 6));
        Assert.Equal(Serial, Encoding.ASCII.GetString(data.Address));
    }

    [Fact]
    public void PortReplyGivesPortAddressAndToken()
    {
        // 22-byte payload: 0x1F 0x90 is the port in big-endian order (0x1F90 = 8080), then four
        // IPv4 bytes, then the 16-byte token 1…16.
        byte[] payload = new byte[] { 0x1F, 0x90, 127, 0, 0, 1 }.Concat(Enumerable.Range(1, 16).Select(i => (byte)i)).ToArray();
        byte[] frame = Frame(M8Prt.M8_PORT_REPLY, payload);
        int port = 0; string address = ""; byte[] token = new byte[16]; byte ret = 0xff;
        Assert.True(M8Prt.UnpackConnectionRequest(frame, frame.Length, ref port, ref address, ref token, ref ret));
        Assert.Equal(8080, port);
        Assert.Equal("127.0.0.1", address);
        Assert.Equal(payload.Skip(6).ToArray(), token);
    }

    [Fact]
    public void RefusedOrShortPortReplyFails()
    {
        // An error frame whose single payload byte is the refusal code, which comes back in ret.
        byte[] frame = Frame(M8Prt.M8_ERROR, new byte[] { M8Prt.PORT_REQ_ERR_LOGIN_ERROR });
        int port = 0; string address = ""; byte[] token = new byte[16]; byte ret = 0xff;
        Assert.False(M8Prt.UnpackConnectionRequest(frame, frame.Length, ref port, ref address, ref token, ref ret));
        Assert.Equal(M8Prt.PORT_REQ_ERR_LOGIN_ERROR, ret);

        // Only 6 bytes, with the address but no token: the reply is rejected and port keeps its
        // value of 0.
        frame = Frame(M8Prt.M8_PORT_REPLY, new byte[] { 0x1F, 0x90, 127, 0, 0, 1 });
        Assert.False(M8Prt.UnpackConnectionRequest(frame, frame.Length, ref port, ref address, ref token, ref ret));
        Assert.Equal(0, port);
    }

    [Fact]
    public void KeyDataSurvivesPayloadRoundTrip()
    {
        // Fills every field with a distinct value, including a 255-byte Data and a 16-bit KeyType,
        // so that a field lost or shifted in the payload shows up as a mismatch.
        var key = new KeyData
        {
            Data = Enumerable.Range(0, 255).Select(i => (byte)i).ToArray(), Status = 7, FirstName = "Anna", LastName = "Rossi",
            Address = "Via Roma 1", CarsMaker = "Fiat", CarModel = "Panda", MechanicalCode = "M-42", Email = "a@r.it",
            PhoneNumber = "+39 123", NotifyViaEmail = true, NotifyViaSMS = false, KeyType = 0x1234,
        };
        ushort len = 0;
        byte[] payload = M8Prt.KeyDataToPayload(key, ref len, Encoding.ASCII.GetBytes(Serial));
        KeyData back = M8Prt.PayloadToKeyData(ref payload, len);
        Assert.Equal(key.Data, back.Data);
        Assert.Equal((7u, "Anna", "Rossi", "Via Roma 1", "Fiat", "Panda", "M-42", "a@r.it", "+39 123", true, false, (ushort)0x1234),
            (back.Status, back.FirstName, back.LastName, back.Address, back.CarsMaker, back.CarModel, back.MechanicalCode,
             back.Email, back.PhoneNumber, back.NotifyViaEmail, back.NotifyViaSMS, back.KeyType));
    }

    [Fact]
    public void AccentedTextSurvivesPayloadRoundTrip()
    {
        // Names with characters outside ASCII must come back unchanged; empty strings fill the
        // other text fields.
        var key = new KeyData { Data = new byte[255], FirstName = "Niccolò", LastName = "Müller", Address = "Café Señor", CarsMaker = "",
            CarModel = "", MechanicalCode = "", Email = "", PhoneNumber = "" };
        ushort len = 0;
        byte[] payload = M8Prt.KeyDataToPayload(key, ref len, Encoding.ASCII.GetBytes(Serial));
        KeyData back = M8Prt.PayloadToKeyData(ref payload, len);
        Assert.Equal(("Niccolò", "Müller", "Café Señor"), (back.FirstName, back.LastName, back.Address));
    }

    [Fact]
    public void KeyListIsReadAsBigEndianIds()
    {
        // 17 bytes: two 8-byte big-endian ids and one trailing byte, which is dropped; the second
        // id keeps its top bit because ids are ulong.
        byte[] payload = { 0, 0, 0, 0, 0, 0, 1, 2, 0x80, 0, 0, 0, 0, 0, 0, 9, 0xAA };
        Assert.Equal(new ulong[] { 0x0102, 0x8000000000000009 }, M8Prt.GetKeyListFromPayload(payload, (ushort)payload.Length));
    }
}
