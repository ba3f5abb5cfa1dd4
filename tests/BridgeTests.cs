/*
 * Runs the NFC bridge's HTTP endpoints end to end against tag images laid out as files.
 * StartBridge points WINSCARD_READERS at a per-process temp directory and starts one
 * LocalHttpServer on a free loopback port, which every test shares through the static Client. Each
 * test writes reader files with Lay, where each line holds one four-byte page as eight hex digits.
 * It then sends requests with Send and checks the JSON and, through Page, the pages written back.
 * The constructor empties the directory before each test and Dispose removes it after, so tests
 * share state and must run one at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using GarroRex.NfcBridge;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NfcBridge.Tests;

// Each test lays its own reader files for the stand-in in stubs/ and calls the bridge over HTTP.
public sealed class BridgeTests : IDisposable
{
    private const string Acr = "ACS ACR122U PICC Interface 0";
    /// <summary>
    /// In Header this is the first three bytes of page 0 followed by the four bytes of page 1:
    /// 045E21 + 3A7B6C80.
    /// </summary>
    private const string Uid = "045E213A7B6C80";
    private const string Header = "045E21F3 3A7B6C80 AD480000 E1101200"; // pages 0 to 3: UID and capability container

    /// <summary>
    /// The process id keeps concurrent test runs on one machine in separate directories.
    /// </summary>
    private static readonly string Readers = Path.Combine(Path.GetTempPath(), $"nfc-bridge-tests-{Environment.ProcessId}");
    private static readonly string AcrFile = Path.Combine(Readers, Acr);
    /// <summary>
    /// Static fields initialize in textual order, so Readers is already set when StartBridge runs;
    /// the server is started once, on first use of the class, and kept for all tests.
    /// </summary>
    private static readonly HttpClient Client = StartBridge();

    /// <summary>
    /// setenv writes into the native process environment, so the value reaches native code and not
    /// only the runtime's copy; the last argument 1 overwrites an existing value.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnvironment(string name, string value, int overwrite);

    public BridgeTests()
    {
        // Clears files left by an earlier test or an aborted run, so each test starts with no
        // readers.
        if (Directory.Exists(Readers)) Directory.Delete(Readers, true);
        Directory.CreateDirectory(Readers);
    }

    public void Dispose() => Directory.Delete(Readers, true);

    private static HttpClient StartBridge()
    {
        // Both variables are set before LocalHttpServer and NfcService are created.
        SetEnvironment("WINSCARD_READERS", Readers, 1);
        Environment.SetEnvironmentVariable("NFC_BRIDGE_ALLOWED_ORIGINS", "https://app.example");
        // Binding to port 0 makes the OS pick a free port; the listener is stopped at once so the
        // bridge can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The task is not awaited, so the server keeps running in the background for the life of
        // the test process.
        _ = new LocalHttpServer(port, new NfcService()).StartAsync();
        return new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    private static void Lay(string reader, string hex)
    {
        // Spaces only group the hex. For example, "ABCD" has 4 digits and is padded to (4+7)/8*8 =
        // 8 digits, "ABCD0000", which is written as one page. Header's 32 digits give 4 lines, and
        // an empty string gives an empty file.
        var digits = hex.Replace(" ", string.Empty);
        digits = digits.PadRight((digits.Length + 7) / 8 * 8, '0');
        var pages = Enumerable.Range(0, digits.Length / 8).Select(i => digits.Substring(i * 8, 8));
        File.WriteAllLines(Path.Combine(Readers, reader), pages);
    }

    /// <summary>
    /// Reads a stored page back without spaces so it compares directly with unspaced hex in
    /// assertions.
    /// </summary>
    private static string Page(int page) => File.ReadAllLines(AcrFile)[page].Replace(" ", string.Empty);

    /// <summary>
    /// Every response body is parsed as JSON, so this suits only endpoints that answer with JSON;
    /// the Origin header is sent only when one is given.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Json)> Send(HttpMethod method, string path, string? body = null, string? origin = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (origin != null) request.Headers.Add("Origin", origin);
        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, JsonDocument.Parse(text).RootElement);
    }

    /// <summary>
    /// For a string property ToString returns its value; for other kinds it returns the raw JSON
    /// text.
    /// </summary>
    private static string Text(JsonElement json, string name) => json.GetProperty(name).ToString();

    [Fact]
    public async Task Main_prints_its_start_lines_and_answers_on_8787()
    {
        // Console output is captured and restored in finally so later tests keep the real console
        // even if Main throws.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The returned task is not awaited; the bridge it starts on 8787 keeps serving while
            // the test checks the captured lines and queries status.
            _ = Program.Main();
        }
        finally
        {
            Console.SetOut(console);
        }

        // Exactly three non-empty start lines are expected.
        Assert.Equal(3, output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Contains("Listening on http://127.0.0.1:8787/", output.ToString());
        using var client = new HttpClient();
        Assert.Contains("\"bridgeRunning\":true", await client.GetStringAsync("http://127.0.0.1:8787/nfc/status"));
    }

    [Fact]
    public async Task Status_chooses_the_acr_reader_and_reports_its_tag()
    {
        // The other reader is laid first, so selectedReader shows that the ACR reader is chosen by
        // name rather than by order.
        Lay("A Reader 0", "11223344 55667788");
        Lay(Acr, Header);

        var (_, json) = await Send(HttpMethod.Get, "/nfc/status");

        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.Equal(["A Reader 0", Acr], json.GetProperty("readers").EnumerateArray().Select(r => r.GetString()));
        Assert.Equal(Acr, Text(json, "selectedReader"));
        Assert.True(json.GetProperty("cardPresent").GetBoolean());
        Assert.Equal(Uid, Text(json, "uid"));
    }

    [Fact]
    public async Task Status_reports_no_tag_and_no_service()
    {
        // An empty file is a reader with no tag: status still succeeds but reports cardPresent
        // false.
        Lay(Acr, string.Empty);
        var (_, json) = await Send(HttpMethod.Get, "/nfc/status");
        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.False(json.GetProperty("cardPresent").GetBoolean());

        // Removing the directory makes context setup fail; it is recreated before the asserts so
        // Dispose still finds it if an assert fails.
        Directory.Delete(Readers, true);
        (_, json) = await Send(HttpMethod.Get, "/nfc/status");
        Directory.CreateDirectory(Readers);
        Assert.False(json.GetProperty("ok").GetBoolean());
        Assert.Equal("SCardEstablishContext failed: 0x8010001D", Text(json, "error"));
    }

    [Fact]
    public async Task Read_expands_a_url_record()
    {
        // The TLV data follows Header's four pages, so it starts at page 4.
        Lay(Acr, Header + "0310D1010C55046578616D706C652E6F7267FE");

        var (_, json) = await Send(HttpMethod.Post, "/nfc/read");

        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.Equal(Uid, Text(json, "uid"));
        Assert.Equal("url", Text(json, "recordType"));
        Assert.Equal("https://example.org", Text(json, "payload"));
    }

    [Theory]
    [InlineData("030CD101085402656E68656C6C6FFE", "text", "hello")]
    [InlineData("0308D20302612F626869FE", "a/b", "aGk=")]
    [InlineData("0103A010440310D1010C55046578616D706C652E6F7267FE", "url", "https://example.org")] // after a lock control TLV
    [InlineData("030AD10106550D782E6F7267FE", "url", "ftp://x.org")]
    public async Task Read_decodes_text_and_other_records(string tlv, string recordType, string payload)
    {
        Lay(Acr, Header + tlv);

        var (_, json) = await Send(HttpMethod.Post, "/nfc/read");

        Assert.Equal(recordType, Text(json, "recordType"));
        Assert.Equal(payload, Text(json, "payload"));
    }

    [Fact]
    public async Task Read_says_why_it_cannot_read()
    {
        async Task AssertError(string error)
        {
            var (_, json) = await Send(HttpMethod.Post, "/nfc/read");
            Assert.False(json.GetProperty("ok").GetBoolean());
            Assert.Equal("Unable to read NFC tag.", Text(json, "message"));
            Assert.Contains(error, Text(json, "error"));
        }

        // Order matters here. There is first no reader file, then a reader with an empty file,
        // then a tag whose data after the header holds no message, and each step expects its own
        // error text.
        await AssertError("No PC/SC NFC reader was detected.");
        Lay(Acr, string.Empty);
        await AssertError("SCardConnect failed: 0x80100069");
        Lay(Acr, Header + "FE000000");
        await AssertError("No NDEF message was found on the tag.");
    }

    [Fact]
    public async Task Write_puts_a_url_record_from_page_4_and_sets_the_capability_container()
    {
        const string config = "000000BD 040000FF 00050000 FFFFFFFF 00000000"; // pages 40 to 44: lock bytes, configuration, password
        // Page 3 starts as zeros and pages 4 to 39 are zero, 45 pages in all, so the write must
        // set the capability container itself.
        Lay(Acr, "045E21F3 3A7B6C80 AD480000 00000000" + new string('0', 36 * 8) + config);

        var (_, json) = await Send(HttpMethod.Post, "/nfc/write", """{"url":"https://www.example.com/robot/7"}""");

        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.Equal("E1101200", Page(3));
        // The seven pages from page 4 hold the written data, checked as one hex string and then
        // read back through /nfc/read.
        Assert.Equal("0318D1011455026578616D706C652E636F6D2F726F626F742F37FE00",
            string.Concat(Enumerable.Range(4, 7).Select(Page)));
        (_, json) = await Send(HttpMethod.Post, "/nfc/read");
        Assert.Equal("https://www.example.com/robot/7", Text(json, "payload"));

        (_, json) = await Send(HttpMethod.Post, "/nfc/write", $$"""{"url":"https://example.org/{{new string('a', 116)}}"}""");
        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.Equal(config.Replace(" ", string.Empty), string.Concat(Enumerable.Range(40, 5).Select(Page)));
    }

    [Theory]
    [InlineData("payload")]
    [InlineData("text")]
    public async Task Write_takes_payload_and_text_as_well(string key)
    {
        Lay(Acr, Header);

        // The value is padded with spaces, and the answer's payload is expected to be the trimmed
        // URL.
        var (_, json) = await Send(HttpMethod.Post, "/nfc/write", $$"""{"{{key}}":" https://example.org "}""");

        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.Equal("https://example.org", Text(json, "payload"));
    }

    [Fact]
    public async Task Write_refuses_what_it_cannot_write()
    {
        // The file is saved so the check below proves that no refused write changed the tag.
        Lay(Acr, Header + "0300FE");
        var tag = File.ReadAllText(AcrFile);

        var (_, relative) = await Send(HttpMethod.Post, "/nfc/write", """{"url":"robot/7"}""");
        // With 140 characters the URL is refused as too large, while the 116 in the previous test
        // are accepted.
        var (_, tooLong) = await Send(HttpMethod.Post, "/nfc/write", $$"""{"url":"https://example.org/{{new string('a', 140)}}"}""");
        // An empty body and a body with none of the three keys both answer 500, with different
        // messages.
        var (emptyStatus, empty) = await Send(HttpMethod.Post, "/nfc/write", string.Empty);
        var (noValueStatus, noValue) = await Send(HttpMethod.Post, "/nfc/write", "{}");

        Assert.Contains("absolute URL", Text(relative, "error"));
        Assert.Contains("too large", Text(tooLong, "error"));
        Assert.Equal("Unable to write NFC tag.", Text(tooLong, "message"));
        Assert.Equal(tag, File.ReadAllText(AcrFile));
        Assert.Equal(HttpStatusCode.InternalServerError, emptyStatus);
        Assert.Equal("Bridge error", Text(empty, "message"));
        Assert.Equal(HttpStatusCode.InternalServerError, noValueStatus);
        Assert.Equal("No payload, url, or text value was provided.", Text(noValue, "error"));
    }

    [Fact]
    public async Task Options_answers_the_preflight_of_an_allowed_origin_only()
    {
        // The preflight goes to an arbitrary path with the origin allowed in StartBridge.
        using var preflight = new HttpRequestMessage(HttpMethod.Options, "/anything");
        preflight.Headers.Add("Origin", "https://app.example");
        using var response = await Client.SendAsync(preflight);

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("https://app.example", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
        Assert.Equal("GET, POST, OPTIONS", response.Headers.GetValues("Access-Control-Allow-Methods").Single());

        Lay(Acr, Header);
        var tag = File.ReadAllText(AcrFile);
        // A request from an origin not in NFC_BRIDGE_ALLOWED_ORIGINS gets 403, and the unchanged
        // file shows the tag was not written.
        var (status, json) = await Send(HttpMethod.Post, "/nfc/write", """{"url":"https://other.example"}""", "https://other.example");
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("Origin not allowed", Text(json, "message"));
        Assert.Equal(tag, File.ReadAllText(AcrFile));
    }

    [Fact]
    public async Task Unknown_requests_get_404_and_unfinished_headers_400()
    {
        // /nfc/read is expected to answer only POST, so GET gets 404 with the path in error.
        var (status, json) = await Send(HttpMethod.Get, "/nfc/read");
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal("Endpoint not found", Text(json, "message"));
        Assert.Equal("/nfc/read", Text(json, "error"));

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, Client.BaseAddress!.Port);
        var stream = client.GetStream();
        // The header block has no terminating blank line; shutting down the send side ends the
        // stream, so the server sees an unfinished request and answers 400.
        await stream.WriteAsync("GET /nfc/status HTTP/1.1\r\nHost: x"u8.ToArray());
        client.Client.Shutdown(SocketShutdown.Send);
        var answer = await new StreamReader(stream).ReadToEndAsync();
        Assert.StartsWith("HTTP/1.1 400", answer);
        Assert.Contains("\"message\":\"Invalid request\"", answer);
    }
}
