/*
 * Talks to NFC readers through the Windows PC/SC API in winscard.dll, and reads or writes one NDEF
 * record on Type 2 tags. NfcService is the entry point. Each call opens a fresh PcscContext, picks
 * a reader, connects a PcscCard and builds a result object, turning exceptions into a failure
 * object instead of throwing. Type2Ndef reads and writes four-byte pages through PcscCard. On
 * reads it parses the TLV area from page 4; on writes it builds a URI record inside a 0x03 TLV.
 * PcscCard sends each command through SCardTransmit and throws unless the response ends in status
 * 90 00. NfcService's using declarations dispose the card before the context.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GarroRex.NfcBridge;

internal sealed class NfcService
{
    /// <summary>
    /// Reports bridge and reader state without throwing. A reader counts as detected when any
    /// reader name is listed. A card counts as present only when both the connect and the UID read
    /// succeed. Errors raised outside the inner try, such as failing to open the context, reach the
    /// outer catch and give ok=false.
    /// </summary>
    public object Status()
    {
        try
        {
            using var context = PcscContext.Open();
            var readers = context.ListReaders();
            var readerDetected = readers.Count > 0;
            var cardPresent = false;
            string? uid = null;
            // Prefers a reader whose name contains "ACR" in any case, otherwise the first listed.
            // The result is null when no reader is listed, and then the connect attempt below is
            // skipped.
            var selectedReader = readers.FirstOrDefault(r => r.Contains("ACR", StringComparison.OrdinalIgnoreCase))
                ?? readers.FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(selectedReader))
            {
                try
                {
                    using var card = context.Connect(selectedReader);
                    cardPresent = true;
                    // If reading the UID throws after a successful connect, the catch resets
                    // cardPresent to false, so a true value always comes with a UID string.
                    uid = card.GetUidHex();
                }
                catch
                {
                    cardPresent = false;
                }
            }

            // pcscAvailable mirrors readerDetected rather than being tested separately; uid stays
            // null when no card answered.
            return new
            {
                ok = true,
                bridgeRunning = true,
                bridgeName = "GarroRex NFC Bridge",
                bridgeVersion = "1.0.1",
                readerDetected,
                pcscAvailable = readerDetected,
                cardPresent,
                selectedReader,
                readers,
                uid
            };
        }
        catch (Exception ex)
        {
            // The failure shape has no readers, selectedReader or bridgeVersion fields, so callers
            // cannot rely on them when ok is false.
            return new
            {
                ok = false,
                bridgeRunning = false,
                bridgeName = "GarroRex NFC Bridge",
                readerDetected = false,
                cardPresent = false,
                error = ex.Message
            };
        }
    }

    /// <summary>
    /// Connects to the selected reader, reads the UID and then the NDEF content. Any failure,
    /// including no reader or no card, becomes an ApiResponse with ok=false rather than an
    /// exception.
    /// </summary>
    public object Read()
    {
        try
        {
            using var context = PcscContext.Open();
            var reader = SelectReader(context.ListReaders());
            using var card = context.Connect(reader);
            var uid = card.GetUidHex();
            var ndefResult = Type2Ndef.Read(card);
            return new
            {
                ok = true,
                cardPresent = true,
                uid,
                payload = ndefResult.Payload,
                recordType = ndefResult.RecordType,
                message = "Tag read successfully."
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse(false, "Unable to read NFC tag.", ex.Message);
        }
    }

    /// <summary>
    /// Reads the UID before writing so the reply identifies the tag. The payload is echoed as
    /// given, and Type2Ndef.WriteUrl rejects anything that is not an absolute URL.
    /// </summary>
    public object Write(string payload)
    {
        try
        {
            using var context = PcscContext.Open();
            var reader = SelectReader(context.ListReaders());
            using var card = context.Connect(reader);
            var uid = card.GetUidHex();
            Type2Ndef.WriteUrl(card, payload);

            return new
            {
                ok = true,
                cardPresent = true,
                uid,
                payload,
                message = "Tag written successfully."
            };
        }
        catch (Exception ex)
        {
            return new ApiResponse(false, "Unable to write NFC tag.", ex.Message);
        }
    }

    /// <summary>
    /// Uses the same reader preference as Status, but throws when the list is empty, so Read and
    /// Write fail before any connect attempt.
    /// </summary>
    private static string SelectReader(IReadOnlyList<string> readers)
    {
        if (readers.Count == 0)
        {
            throw new InvalidOperationException("No PC/SC NFC reader was detected.");
        }

        return readers.FirstOrDefault(r => r.Contains("ACR", StringComparison.OrdinalIgnoreCase)) ?? readers[0];
    }
}

internal static class Type2Ndef
{
    /// <summary>
    /// Maps the first byte of a URI record payload to the prefix it abbreviates; code 0x00 means no
    /// prefix. Codes absent here decode with an empty prefix on read and are never produced on
    /// write.
    /// </summary>
    private static readonly Dictionary<byte, string> UriPrefixes = new()
    {
        [0x00] = "",
        [0x01] = "http://www.",
        [0x02] = "https://www.",
        [0x03] = "http://",
        [0x04] = "https://",
        [0x05] = "tel:",
        [0x06] = "mailto:",
        [0x0D] = "ftp://",
        [0x1D] = "file://"
    };

    /// <summary>
    /// Collects page data from page 4 up to page 79. It stops early when a page read fails, or
    /// after a page that contains a byte 0xFE anywhere, which is taken as the terminator TLV. The
    /// bytes gathered so far are then parsed.
    /// </summary>
    public static NdefReadResult Read(PcscCard card)
    {
        var tagData = new List<byte>();

        for (byte page = 4; page < 80; page++)
        {
            byte[] data;
            try
            {
                data = card.ReadPage(page);
            }
            catch
            {
                break;
            }

            tagData.AddRange(data);
            if (data.Contains((byte)0xFE)) break;
        }

        // A failure on page 4 itself leaves nothing to parse.
        if (tagData.Count == 0)
        {
            throw new InvalidOperationException("No tag data could be read.");
        }

        var ndef = ExtractNdefMessage(tagData.ToArray());
        return DecodeNdefMessage(ndef);
    }

    /// <summary>
    /// Validates and encodes the URL, wraps it as an NDEF TLV with a terminator, pads it to whole
    /// pages and writes it from page 4 onward. All size checks run before the first write, so an
    /// oversized payload changes nothing on the tag.
    /// </summary>
    public static void WriteUrl(PcscCard card, string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            throw new InvalidOperationException("The NFC payload must be an absolute URL for this bridge version.");
        }

        var record = BuildUrlRecord(url);

        // The TLV length is one byte, and 0xFF marks the three-byte form that ExtractNdefMessage
        // reads, so the one-byte form tops out at 254.
        if (record.Length > 254)
        {
            throw new InvalidOperationException("The generated NDEF record is too long for a short Type 2 tag write.");
        }

        var tlv = new List<byte> { 0x03, (byte)record.Length };
        tlv.AddRange(record);
        tlv.Add(0xFE);

        while (tlv.Count % 4 != 0)
        {
            tlv.Add(0x00);
        }

        // The limit of 34 pages, or 136 bytes, covers pages 4 to 37.
        if (tlv.Count > 34 * 4)
        {
            throw new InvalidOperationException("The payload is too large for the default NTAG213 safe write area.");
        }

        // Runs before the data write and swallows its own failures, so a tag that refuses the
        // capability container still gets its user data written.
        TryInitialiseCapabilityContainer(card);

        byte page = 4;
        // Each iteration writes the next four TLV bytes to the next page. The padding above
        // guarantees every slice has exactly four bytes, as WritePage requires.
        for (var i = 0; i < tlv.Count; i += 4)
        {
            card.WritePage(page, tlv.Skip(i).Take(4).ToArray());
            page++;
        }

        // Clear a few pages after the terminator so stale content is not misread, within user memory (pages 4 to 39):
        // pages 40 to 44 hold the lock bytes, configuration and password.
        for (var i = 0; i < 6 && page < 40; i++)
        {
            card.WritePage(page, new byte[] { 0x00, 0x00, 0x00, 0x00 });
            page++;
        }
    }

    /// <summary>
    /// Leaves page 3 alone when its first byte is already E1, the NDEF magic number, and otherwise
    /// tries to write a container.
    /// </summary>
    private static void TryInitialiseCapabilityContainer(PcscCard card)
    {
        try
        {
            var page3 = card.ReadPage(3);
            if (page3.Length == 4 && page3[0] == 0xE1)
            {
                return;
            }

            // NTAG-style capability container: E1 10 12 00.
            // This is best-effort for generic Type 2 tags and may fail if the tag is locked.
            card.WritePage(3, new byte[] { 0xE1, 0x10, 0x12, 0x00 });
        }
        catch
        {
            // Do not block user-data writing if CC write is not permitted.
        }
    }

    private static byte[] BuildUrlRecord(string url)
    {
        byte prefixCode = 0x00;
        var suffix = url;

        foreach (var prefix in UriPrefixes.Where(x => x.Key != 0x00).OrderByDescending(x => x.Value.Length))
        {
            if (url.StartsWith(prefix.Value, StringComparison.OrdinalIgnoreCase))
            {
                prefixCode = prefix.Key;
                suffix = url[prefix.Value.Length..];
                break;
            }
        }

        var payload = new List<byte> { prefixCode };
        payload.AddRange(Encoding.UTF8.GetBytes(suffix));

        // The short-record payload length field is a single byte.
        if (payload.Count > 255)
        {
            throw new InvalidOperationException("URL payload is too long for a short NDEF record.");
        }

        // Builds one short well-known record of type U with no ID field, laid out as header, type
        // length, payload length, type, then payload.
        var record = new List<byte>
        {
            0xD1, // MB=1 ME=1 SR=1 TNF=1
            0x01, // type length
            (byte)payload.Count,
            0x55  // U
        };

        record.AddRange(payload);
        return record.ToArray();
    }

    /// <summary>
    /// Walks the TLVs in the bytes read. Null TLVs (0x00) are skipped one byte at a time, the first
    /// 0x03 TLV is returned as the NDEF message, and 0xFE ends the search. A length byte of 0xFF
    /// means the next two bytes hold a big-endian length; for example, 03 FF 01 02 gives 258 bytes
    /// starting four bytes after the tag.
    /// </summary>
    private static byte[] ExtractNdefMessage(byte[] data)
    {
        for (var i = 0; i < data.Length; i++)
        {
            if (data[i] == 0x00) continue;

            if (data[i] == 0x03)
            {
                if (i + 1 >= data.Length)
                {
                    throw new InvalidOperationException("NDEF TLV length is missing.");
                }

                int length = data[i + 1];
                int offset;

                if (length == 0xFF)
                {
                    if (i + 3 >= data.Length)
                    {
                        throw new InvalidOperationException("Extended NDEF TLV length is incomplete.");
                    }

                    length = (data[i + 2] << 8) + data[i + 3];
                    offset = i + 4;
                }
                else
                {
                    offset = i + 2;
                }

                // A message cut short by the page reads fails here rather than being returned in
                // part.
                if (offset + length > data.Length)
                {
                    throw new InvalidOperationException("NDEF message length exceeds the data read from the tag.");
                }

                return data.Skip(offset).Take(length).ToArray();
            }

            if (data[i] == 0xFE)
            {
                break;
            }

            // Any other TLV (lock control, memory control, proprietary) is skipped by its length.
            if (i + 1 < data.Length)
            {
                // Skips the tag, length field and value. For a one-byte length L, i advances by 1
                // + L, and the loop's i++ lands on i + 2 + L, the next tag. For the extended form,
                // i advances by 3 + L and lands on i + 4 + L.
                i += data[i + 1] == 0xFF && i + 3 < data.Length ? 3 + (data[i + 2] << 8) + data[i + 3] : 1 + data[i + 1];
            }
        }

        throw new InvalidOperationException("No NDEF message was found on the tag.");
    }

    /// <summary>
    /// Decodes only the first record of the message and requires the SR flag (0x10 in the header),
    /// so the payload length is the single byte at offset 2.
    /// </summary>
    private static NdefReadResult DecodeNdefMessage(byte[] ndef)
    {
        if (ndef.Length < 4)
        {
            throw new InvalidOperationException("NDEF message is too short.");
        }

        var header = ndef[0];
        var typeLength = ndef[1];
        var payloadLength = ndef[2];

        var sr = (header & 0x10) == 0x10;
        if (!sr)
        {
            throw new InvalidOperationException("Only short NDEF records are supported in this bridge version.");
        }

        int index = 3;
        // Type bytes follow the header at offset 3; with type length 1 and type U, the payload
        // starts at offset 4.
        var typeBytes = ndef.Skip(index).Take(typeLength).ToArray();
        index += typeLength;

        if (index + payloadLength > ndef.Length)
        {
            throw new InvalidOperationException("NDEF record payload is incomplete.");
        }

        var type = Encoding.ASCII.GetString(typeBytes);
        var payload = ndef.Skip(index).Take(payloadLength).ToArray();

        if (type == "U")
        {
            if (payload.Length == 0)
            {
                throw new InvalidOperationException("URI payload is empty.");
            }

            // An unknown prefix code decodes with no prefix; the remaining bytes are read as
            // UTF-8.
            var prefix = UriPrefixes.TryGetValue(payload[0], out var value) ? value : string.Empty;
            var uri = prefix + Encoding.UTF8.GetString(payload, 1, payload.Length - 1);
            return new NdefReadResult("url", uri);
        }

        if (type == "T")
        {
            if (payload.Length == 0)
            {
                return new NdefReadResult("text", string.Empty);
            }

            // In the status byte, bit 7 selects big-endian UTF-16 over UTF-8, and the low six bits
            // give the language code length. For the payload 02 65 6E 48 69, the language takes
            // two bytes and the text is Hi, starting at offset 3.
            var languageLength = payload[0] & 0x3F;
            var textOffset = 1 + languageLength;
            var encoding = (payload[0] & 0x80) != 0 ? Encoding.BigEndianUnicode : Encoding.UTF8;
            var text = textOffset < payload.Length
                ? encoding.GetString(payload, textOffset, payload.Length - textOffset)
                : string.Empty;

            return new NdefReadResult("text", text);
        }

        // Any other record type is returned with its type name and the payload encoded as Base64.
        return new NdefReadResult(type, Convert.ToBase64String(payload));
    }
}

/// <summary>
/// Holds one PC/SC resource manager context in user scope; Connect opens cards against it.
/// </summary>
internal sealed class PcscContext : IDisposable
{
    private readonly IntPtr _context;

    private PcscContext(IntPtr context)
    {
        _context = context;
    }

    public static PcscContext Open()
    {
        // Throws with the hex result code when no context can be established.
        var result = WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out var context);
        if (result != WinSCard.SCARD_S_SUCCESS)
        {
            throw new InvalidOperationException($"SCardEstablishContext failed: 0x{result:X8}");
        }

        return new PcscContext(context);
    }

    /// <summary>
    /// Uses a two-call pattern. The first call, with no buffer, returns the needed size in
    /// characters. The second fills a buffer of that many UTF-16 characters, which is size * 2
    /// bytes. The names come back separated by nulls and are split with blank entries dropped.
    /// Errors return an empty list rather than throwing, so Status reports no reader instead of
    /// failing.
    /// </summary>
    public IReadOnlyList<string> ListReaders()
    {
        int size = 0;
        var first = WinSCard.SCardListReaders(_context, null, IntPtr.Zero, ref size);
        if (first != WinSCard.SCARD_S_SUCCESS || size <= 0)
        {
            return Array.Empty<string>();
        }

        var buffer = Marshal.AllocHGlobal(size * 2);
        try
        {
            var second = WinSCard.SCardListReaders(_context, null, buffer, ref size);
            if (second != WinSCard.SCARD_S_SUCCESS)
            {
                return Array.Empty<string>();
            }

            var text = Marshal.PtrToStringUni(buffer, Math.Max(0, size)) ?? string.Empty;
            return text.Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Connects in shared mode, accepting T0 or T1, and keeps the negotiated protocol for Transmit;
    /// a failed connect throws.
    /// </summary>
    public PcscCard Connect(string reader)
    {
        var result = WinSCard.SCardConnect(
            _context,
            reader,
            WinSCard.SCARD_SHARE_SHARED,
            WinSCard.SCARD_PROTOCOL_T0 | WinSCard.SCARD_PROTOCOL_T1,
            out var card,
            out var protocol);

        if (result != WinSCard.SCARD_S_SUCCESS)
        {
            throw new InvalidOperationException($"No NFC tag is present, or the reader is unavailable. SCardConnect failed: 0x{result:X8}");
        }

        return new PcscCard(card, protocol);
    }

    public void Dispose()
    {
        if (_context != IntPtr.Zero)
        {
            WinSCard.SCardReleaseContext(_context);
        }
    }
}

/// <summary>
/// Wraps a connected card handle and its negotiated protocol, which Transmit puts in the send
/// header of every command.
/// </summary>
internal sealed class PcscCard : IDisposable
{
    private readonly IntPtr _card;
    private readonly uint _protocol;

    public PcscCard(IntPtr card, uint protocol)
    {
        _card = card;
        _protocol = protocol;
    }

    /// <summary>
    /// Sends the reader-level get-data command (class FF) and formats the returned bytes as
    /// uppercase hex with no separators, so 04-A2-3B becomes 04A23B.
    /// </summary>
    public string GetUidHex()
    {
        var response = Transmit(new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 });
        return BitConverter.ToString(response).Replace("-", string.Empty);
    }

    /// <summary>
    /// Asks the reader for four bytes starting at the given page. After the status words are
    /// stripped, any length other than four is rejected.
    /// </summary>
    public byte[] ReadPage(byte page)
    {
        var response = Transmit(new byte[] { 0xFF, 0xB0, 0x00, page, 0x04 });
        if (response.Length != 4)
        {
            throw new InvalidOperationException($"Unexpected read response length from page {page}.");
        }

        return response;
    }

    /// <summary>
    /// Sends the update command with a length of four followed by the data, one page per call.
    /// </summary>
    public void WritePage(byte page, byte[] fourBytes)
    {
        if (fourBytes.Length != 4)
        {
            throw new ArgumentException("Exactly four bytes are required for a Type 2 page write.", nameof(fourBytes));
        }

        Transmit(new byte[] { 0xFF, 0xD6, 0x00, page, 0x04, fourBytes[0], fourBytes[1], fourBytes[2], fourBytes[3] });
    }

    /// <summary>
    /// The receive buffer holds 256 data bytes plus the two status bytes. Only responses ending in
    /// 90 00 succeed, and the status bytes are removed before returning, so callers see just the
    /// data. No receive header is requested.
    /// </summary>
    private byte[] Transmit(byte[] command)
    {
        var receiveBuffer = new byte[0x102];
        var receiveLength = receiveBuffer.Length;

        var request = new WinSCard.SCARD_IO_REQUEST
        {
            dwProtocol = _protocol,
            cbPciLength = (uint)Marshal.SizeOf<WinSCard.SCARD_IO_REQUEST>()
        };

        var result = WinSCard.SCardTransmit(_card, ref request, command, command.Length, IntPtr.Zero, receiveBuffer, ref receiveLength);
        if (result != WinSCard.SCARD_S_SUCCESS)
        {
            throw new InvalidOperationException($"SCardTransmit failed: 0x{result:X8}");
        }

        if (receiveLength < 2)
        {
            throw new InvalidOperationException("Card response was too short.");
        }

        var sw1 = receiveBuffer[receiveLength - 2];
        var sw2 = receiveBuffer[receiveLength - 1];

        if (sw1 != 0x90 || sw2 != 0x00)
        {
            throw new InvalidOperationException($"Card command failed with status {sw1:X2}{sw2:X2}.");
        }

        return receiveBuffer.Take(receiveLength - 2).ToArray();
    }

    public void Dispose()
    {
        if (_card != IntPtr.Zero)
        {
            WinSCard.SCardDisconnect(_card, WinSCard.SCARD_LEAVE_CARD);
        }
    }
}

internal sealed record NdefReadResult(string RecordType, string Payload);

/// <summary>
/// Declares the winscard.dll calls. The string-taking calls bind to the W entry points with Unicode
/// marshalling, which matches the UTF-16 decoding in ListReaders.
/// </summary>
internal static class WinSCard
{
    private const string Library = "winscard.dll";

    public const int SCARD_S_SUCCESS = 0;
    public const uint SCARD_SCOPE_USER = 0;
    public const uint SCARD_SHARE_SHARED = 2;
    public const uint SCARD_PROTOCOL_T0 = 1;
    public const uint SCARD_PROTOCOL_T1 = 2;
    public const uint SCARD_LEAVE_CARD = 0;

    /// <summary>
    /// The sequential layout makes the two fields match the native send header; Transmit sets
    /// cbPciLength to its marshalled size of 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SCARD_IO_REQUEST
    {
        public uint dwProtocol;
        public uint cbPciLength;
    }

    [DllImport(Library)]
    public static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

    [DllImport(Library)]
    public static extern int SCardReleaseContext(IntPtr hContext);

    [DllImport(Library, EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
    public static extern int SCardListReaders(IntPtr hContext, string? mszGroups, IntPtr mszReaders, ref int pcchReaders);

    [DllImport(Library, EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
    public static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

    [DllImport(Library)]
    public static extern int SCardDisconnect(IntPtr hCard, uint dwDisposition);

    [DllImport(Library)]
    public static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);
}
