/*
 * Runs a console host that serves the NFC operations through a small hand-written HTTP/1.1 server
 * bound to the loopback address. StartAsync accepts connections in an endless loop and handles
 * each on its own task. Each handler reads one request, checks its origin, routes it by method and
 * path to the shared NfcService, and answers with camel-case JSON before the connection closes.
 * Parse errors answer 400, refused origins 403, unknown routes 404 and thrown exceptions 500. NFC
 * failures that NfcService reports still return 200 with ok set to false.
 */
using System.Text.Json;

namespace GarroRex.NfcBridge;

internal static class Program
{
    /// <summary>
    /// Both the console message and the listener use this port.
    /// </summary>
    private const int Port = 8787;

    /// <summary>
    /// Awaits StartAsync, whose accept loop never ends, so the process runs until it is stopped.
    /// </summary>
    public static async Task Main()
    {
        Console.Title = "GarroRex NFC Bridge";
        Console.WriteLine("GarroRex NFC Bridge starting...");
        Console.WriteLine($"Listening on http://127.0.0.1:{Port}/");
        Console.WriteLine("Press Ctrl+C to stop.");

        var server = new LocalHttpServer(Port, new NfcService());
        await server.StartAsync();
    }
}

internal sealed class LocalHttpServer
{
    private readonly int _port;
    private readonly NfcService _nfc;
    /// <summary>
    /// Camel case turns ApiResponse's Ok, Message and Error into ok, message and error, matching
    /// the anonymous objects NfcService returns. Null members, such as a missing uid or Error, are
    /// omitted.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    // Origins of the pages that may call the bridge, comma-separated: NFC_BRIDGE_ALLOWED_ORIGINS=https://app.example
    private readonly HashSet<string> _allowedOrigins = new(
        (Environment.GetEnvironmentVariable("NFC_BRIDGE_ALLOWED_ORIGINS") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        StringComparer.OrdinalIgnoreCase);

    public LocalHttpServer(int port, NfcService nfc)
    {
        _port = port;
        _nfc = nfc;
    }

    /// <summary>
    /// Listens only on the loopback address. Each accepted client is handed to a background task
    /// without being awaited, so a slow request does not hold up accepting the next one.
    /// </summary>
    public async Task StartAsync()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, _port);
        listener.Start();

        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => HandleClientAsync(client));
        }
    }

    /// <summary>
    /// Handles exactly one request per connection and disposes the client and stream on exit,
    /// matching the Connection: close header sent on every response.
    /// </summary>
    private async Task HandleClientAsync(System.Net.Sockets.TcpClient client)
    {
        using (client)
        await using (var stream = client.GetStream())
        {
            HttpRequest request;

            try
            {
                request = await ReadRequestAsync(stream);
            }
            catch (Exception ex)
            {
                // No origin is known yet, so the 400 reply carries no CORS headers.
                await WriteJsonAsync(stream, 400, new ApiResponse(false, "Invalid request", ex.Message));
                return;
            }

            request.Headers.TryGetValue("Origin", out var origin);

            try
            {
                // Requests without an Origin header pass. With one, the value must be in the
                // allowed set, compared without case. That set is empty when
                // NFC_BRIDGE_ALLOWED_ORIGINS is unset, and then every request with an origin is
                // refused. This check comes before the OPTIONS branch, so a preflight from a
                // refused origin also gets the 403.
                if (origin != null && !_allowedOrigins.Contains(origin))
                {
                    await WriteJsonAsync(stream, 403, new ApiResponse(false, "Origin not allowed", origin));
                    return;
                }

                if (request.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteOptionsAsync(stream, origin);
                    return;
                }

                // Trailing slashes are trimmed and case is folded, so /NFC/Status/ matches
                // /nfc/status; ReadRequestAsync has already removed the query.
                var path = request.Path.TrimEnd('/').ToLowerInvariant();

                if (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) && path == "/nfc/status")
                {
                    await WriteJsonAsync(stream, 200, _nfc.Status(), origin);
                    return;
                }

                if (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) && path == "/nfc/read")
                {
                    await WriteJsonAsync(stream, 200, _nfc.Read(), origin);
                    return;
                }

                if (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) && path == "/nfc/write")
                {
                    // A malformed or empty body throws here and is answered with 500 by the catch
                    // below.
                    var writeRequest = ParseWriteRequest(request.Body);
                    await WriteJsonAsync(stream, 200, _nfc.Write(writeRequest.Payload), origin);
                    return;
                }

                await WriteJsonAsync(stream, 404, new ApiResponse(false, "Endpoint not found", path), origin);
            }
            catch (Exception ex)
            {
                await WriteJsonAsync(stream, 500, new ApiResponse(false, "Bridge error", ex.Message), origin);
            }
        }
    }

    /// <summary>
    /// Takes the first of payload, url or text present in the JSON object, in that order, and trims
    /// it. A value that is not a JSON string makes GetString throw, and an empty or whitespace-only
    /// value is rejected. The text field is accepted here but still goes through the absolute-URL
    /// check in WriteUrl.
    /// </summary>
    private WriteRequest ParseWriteRequest(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            throw new InvalidOperationException("Empty write request body.");
        }

        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;

        string? payload = null;

        if (root.TryGetProperty("payload", out var payloadElement))
        {
            payload = payloadElement.GetString();
        }
        else if (root.TryGetProperty("url", out var urlElement))
        {
            payload = urlElement.GetString();
        }
        else if (root.TryGetProperty("text", out var textElement))
        {
            payload = textElement.GetString();
        }

        if (string.IsNullOrWhiteSpace(payload))
        {
            throw new InvalidOperationException("No payload, url, or text value was provided.");
        }

        return new WriteRequest(payload.Trim());
    }

    /// <summary>
    /// Reads until the blank line that ends the headers, within a 64 KiB buffer; if the stream ends
    /// or the buffer fills first, it throws. Bytes read past the headers become the start of the
    /// body, and the rest is read up to Content-Length.
    /// </summary>
    private async Task<HttpRequest> ReadRequestAsync(System.Net.Sockets.NetworkStream stream)
    {
        var buffer = new byte[64 * 1024];
        var bytesRead = 0;
        var headerEnd = -1;

        while (bytesRead < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(bytesRead, buffer.Length - bytesRead));
            if (read <= 0) break;

            bytesRead += read;
            headerEnd = FindHeaderEnd(buffer, bytesRead);
            if (headerEnd >= 0) break;
        }

        if (headerEnd < 0)
        {
            throw new InvalidOperationException("HTTP headers were incomplete.");
        }

        // headerEnd indexes the first byte of the CRLF CRLF pair, so the header text excludes the
        // blank line and the body starts four bytes later.
        var headerText = System.Text.Encoding.ASCII.GetString(buffer, 0, headerEnd);
        var lines = headerText.Split("\r\n");
        var requestLineParts = lines[0].Split(' ');

        if (requestLineParts.Length < 2)
        {
            throw new InvalidOperationException("HTTP request line was invalid.");
        }

        var method = requestLineParts[0];
        var pathAndQuery = requestLineParts[1];
        var path = pathAndQuery.Split('?')[0];

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Lines without a colon, or starting with one, are ignored; a repeated header keeps its
        // last value.
        for (var i = 1; i < lines.Length; i++)
        {
            var separator = lines[i].IndexOf(':');
            if (separator > 0)
            {
                headers[lines[i][..separator].Trim()] = lines[i][(separator + 1)..].Trim();
            }
        }

        var contentLength = 0;
        if (headers.TryGetValue("Content-Length", out var contentLengthText))
        {
            // An unparseable value leaves contentLength at zero, so the body is ignored. A
            // negative value makes the array allocation below throw, which the caller answers with
            // 400.
            int.TryParse(contentLengthText, out contentLength);
        }

        var bodyStart = headerEnd + 4;
        var alreadyInBuffer = Math.Max(0, bytesRead - bodyStart);
        var bodyBytes = new byte[contentLength];

        if (contentLength > 0)
        {
            if (alreadyInBuffer > 0)
            {
                Array.Copy(buffer, bodyStart, bodyBytes, 0, Math.Min(alreadyInBuffer, contentLength));
            }

            // For example, with Content-Length 100 and 30 bytes already buffered, the last 70
            // bytes are read into offset 30. If the stream ends early, the unread bytes stay zero.
            var remaining = contentLength - alreadyInBuffer;
            var offset = alreadyInBuffer;

            while (remaining > 0)
            {
                var read = await stream.ReadAsync(bodyBytes.AsMemory(offset, remaining));
                if (read <= 0) break;
                offset += read;
                remaining -= read;
            }
        }

        var body = contentLength > 0 ? System.Text.Encoding.UTF8.GetString(bodyBytes) : string.Empty;
        return new HttpRequest(method, path, headers, body);
    }

    /// <summary>
    /// Rescans from the start on each call and returns the index of the first CRLF CRLF. It returns
    /// -1 when there is no match, including when fewer than four bytes have arrived.
    /// </summary>
    private static int FindHeaderEnd(byte[] buffer, int length)
    {
        for (var i = 0; i <= length - 4; i++)
        {
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
            {
                return i;
            }
        }

        return -1;
    }

    private async Task WriteOptionsAsync(System.Net.Sockets.NetworkStream stream, string? origin)
    {
        var response =
            "HTTP/1.1 204 No Content\r\n" +
            CorsHeaders(origin) +
            "Content-Length: 0\r\n" +
            "Connection: close\r\n\r\n";

        await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(response));
    }

    /// <summary>
    /// Content-Length is the UTF-8 byte count of the JSON rather than its character count, so
    /// non-ASCII text is sized correctly. Status codes not in the table are sent with the text OK.
    /// </summary>
    private async Task WriteJsonAsync(System.Net.Sockets.NetworkStream stream, int statusCode, object payload, string? origin = null)
    {
        var json = JsonSerializer.Serialize(payload, _jsonOptions);
        var body = System.Text.Encoding.UTF8.GetBytes(json);

        var statusText = statusCode switch
        {
            200 => "OK",
            204 => "No Content",
            400 => "Bad Request",
            403 => "Forbidden",
            404 => "Not Found",
            500 => "Internal Server Error",
            _ => "OK"
        };

        var header =
            $"HTTP/1.1 {statusCode} {statusText}\r\n" +
            CorsHeaders(origin) +
            "Content-Type: application/json; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Connection: close\r\n\r\n";

        await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(header));
        await stream.WriteAsync(body);
    }

    // CORS and private-network access go only to an allowed origin; a request with no Origin (not a page) gets none.
    private static string CorsHeaders(string? origin)
    {
        if (origin == null)
        {
            return string.Empty;
        }

        // Echoes the request's own origin rather than a wildcard, and lets the browser cache the
        // preflight for 86400 seconds, one day.
        return
            $"Access-Control-Allow-Origin: {origin}\r\n" +
            "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
            "Access-Control-Allow-Headers: Content-Type\r\n" +
            "Access-Control-Allow-Private-Network: true\r\n" +
            "Access-Control-Max-Age: 86400\r\n";
    }
}

/// <summary>
/// Path excludes the query string, and header lookups ignore case because of the dictionary's
/// comparer.
/// </summary>
internal sealed record HttpRequest(string Method, string Path, IReadOnlyDictionary<string, string> Headers, string Body);

internal sealed record WriteRequest(string Payload);

/// <summary>
/// Error is left out of the JSON when null, because of the serializer options.
/// </summary>
internal sealed record ApiResponse(bool Ok, string Message, string? Error);
