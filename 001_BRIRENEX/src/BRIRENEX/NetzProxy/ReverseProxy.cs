/*
 * Ends the client's TLS with the proxy certificate, opens a second TLS session to the connector
 * over the given stream, and then pumps both directions at once. Requests are parsed line by line
 * so that the Host header can be replaced, and each body is copied by its length or its chunk
 * framing. Answers go back as raw bytes. When either direction ends, the other is cancelled, and
 * ForwardAsync returns only after both have stopped.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BRIRENEX.NetzProxy;

/// <summary>
/// HTTPS-Weiterleitung mit umgeschriebenem Host-Header: TLS zum Client mit dem Proxy-Zertifikat,
/// TLS zum Konnektor, dessen Zertifikat so angenommen wird, wie es kommt.
/// </summary>
public static class ReverseProxy
{
    /// <summary>
    /// Leitet die Anfragen des Clients mit dem Host-Header host:port an den Konnektor und seine
    /// Antworten zurück, bis eine Seite schließt oder ct endet.
    /// </summary>
    public static async Task ForwardAsync(Stream client, Stream target, string host, int port, X509Certificate2 certificate, CancellationToken ct)
    {
        // leaveInnerStreamOpen leaves the underlying streams to the caller; disposing these
        // SslStreams does not close them.
        await using var clientTls = new SslStream(client, leaveInnerStreamOpen: true);
        await clientTls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, ct);

        await using var targetTls = new SslStream(target, leaveInnerStreamOpen: true);
        await targetTls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = host,
            RemoteCertificateValidationCallback = (_, _, _, _) => true
        }, ct);

        // The linked source lets one direction stop the other without cancelling the caller's
        // token.
        using var directionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The BufferedStream lets ReadLineAsync take one byte at a time without a TLS read for
        // each byte.
        var requests = ForwardRequestsAsync(new BufferedStream(clientTls), targetTls, $"{host}:{port}", directionCts.Token);
        var answers = targetTls.CopyToAsync(clientTls, directionCts.Token);
        try
        {
            await Task.WhenAny(requests, answers);
        }
        finally
        {
            directionCts.Cancel();
            // The cancelled direction is expected to fail here, so its exception and any other are
            // swallowed.
            try { await Task.WhenAll(requests, answers); } catch { /* normaler Abbruch */ }
        }
    }

    /// <summary>
    /// Liest Anfrage für Anfrage (Kopfzeilen, dann Body nach Content-Length oder chunked) und
    /// ersetzt dabei den Host-Header.
    /// </summary>
    private static async Task ForwardRequestsAsync(Stream input, Stream target, string hostHeader, CancellationToken ct)
    {
        while (true)
        {
            var line = await ReadLineAsync(input, ct);
            if (line == null)
                return;

            var head = new StringBuilder(line).Append("\r\n");
            long contentLength = 0;
            var chunked = false;
            // Header lines run up to the empty line; a null from ReadLineAsync also ends the loop
            // and is handled below.
            while (!string.IsNullOrEmpty(line = await ReadLineAsync(input, ct)))
            {
                var colon = line.IndexOf(':');
                var name = colon > 0 ? line[..colon].Trim() : "";
                var value = colon > 0 ? line[(colon + 1)..].Trim() : "";
                if (name.Equals("Host", StringComparison.OrdinalIgnoreCase))
                    line = "Host: " + hostHeader;
                else if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    contentLength = long.Parse(value);
                else if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    chunked = value.Contains("chunked", StringComparison.OrdinalIgnoreCase);
                head.Append(line).Append("\r\n");
            }
            // If the stream ends inside the header block, the partial head is dropped and nothing
            // is sent.
            if (line == null)
                return;

            await target.WriteAsync(Encoding.Latin1.GetBytes(head.Append("\r\n").ToString()), ct);
            if (chunked)
                await CopyChunkedAsync(input, target, ct);
            else
                await CopyBytesAsync(input, target, contentLength, ct);
            await target.FlushAsync(ct);
        }
    }

    private static async Task CopyChunkedAsync(Stream input, Stream target, CancellationToken ct)
    {
        while (true)
        {
            var sizeLine = await ReadLineAsync(input, ct) ?? throw new EndOfStreamException();
            await target.WriteAsync(Encoding.Latin1.GetBytes(sizeLine + "\r\n"), ct);
            // The size is hexadecimal and comes before any ';' extension: "1a;x=y" gives 26, and
            // then 28 bytes are copied for the data plus CRLF.
            var size = Convert.ToInt64(sizeLine.Split(';')[0].Trim(), 16);
            if (size == 0)
                break;
            // Chunk-Daten und das folgende CRLF
            await CopyBytesAsync(input, target, size + 2, ct);
        }
        // Trailer bis zur Leerzeile
        string? trailer;
        // Trailer lines are forwarded up to and including the empty line that ends the chunked
        // body.
        do
        {
            trailer = await ReadLineAsync(input, ct) ?? throw new EndOfStreamException();
            await target.WriteAsync(Encoding.Latin1.GetBytes(trailer + "\r\n"), ct);
        } while (trailer.Length > 0);
    }

    private static async Task CopyBytesAsync(Stream input, Stream target, long count, CancellationToken ct)
    {
        var buffer = new byte[81920];
        while (count > 0)
        {
            // Each read is capped at the bytes still owed, so no byte of the next request is
            // consumed.
            var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count)), ct);
            if (read == 0)
                throw new EndOfStreamException();
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            count -= read;
        }
    }

    /// <summary>
    /// Eine Zeile ohne CRLF, null am Ende des Streams.
    /// </summary>
    private static async Task<string?> ReadLineAsync(Stream input, CancellationToken ct)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (await input.ReadAsync(one, ct) == 1)
        {
            // Only LF ends a line, and a trailing CR is trimmed, so lines ending in a bare LF are
            // accepted as well.
            if (one[0] == '\n')
                return Encoding.Latin1.GetString(line.ToArray()).TrimEnd('\r');
            line.Add(one[0]);
        }
        return null;
    }
}
