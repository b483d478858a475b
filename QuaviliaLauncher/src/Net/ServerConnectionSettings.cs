/*
 * Reads the account server address and certificate pin from a JSON file and validates them into a
 * host, port, normalised fingerprint and local test flag. Load only extracts the two properties,
 * while Parse does every check and is also reused by the connection code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace Quavilia.Launcher.Net;

public sealed record ServerConnectionSettings(string Host, int Port, string CertificateSha256, bool LocalTest)
{
    public static ServerConnectionSettings Load(string path)
    {
        try
        {
            // A leading byte order mark is stripped before parsing; ServerAddress is required,
            // while a missing CertificateSha256 becomes an empty pin.
            using var document = JsonDocument.Parse(File.ReadAllText(path).TrimStart('\uFEFF'));
            var address = document.RootElement.GetProperty("ServerAddress").GetString() ?? "";
            var pin = document.RootElement.TryGetProperty("CertificateSha256", out var pinValue)
                ? pinValue.GetString() ?? "" : "";
            return Parse(address, pin);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidDataException("Configuração de contas inválida. Verifica client-server.json.", exception);
        }
    }

    public static ServerConnectionSettings Parse(string address, string pin)
    {
        var local = address.StartsWith("local://", StringComparison.OrdinalIgnoreCase);
        var endpoint = local ? address[8..] : address;
        var valid = Uri.TryCreate($"tcp://{endpoint}", UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host)
            && uri.Port is >= 1 and <= 65535
            && uri.UserInfo.Length == 0 && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0;
        if (!valid)
            throw new InvalidDataException("Endereço do servidor inválido. Usa endereço:porta.");
        // Brackets are removed from IPv6 hosts so the bare address can be checked and connected
        // to.
        var host = uri!.Host.Trim('[', ']');
        if (local && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            // Local test mode accepts only localhost or a loopback IP, so TLS can be skipped only
            // for this machine.
            if (!IPAddress.TryParse(host, out var ip) || !IPAddress.IsLoopback(ip))
                throw new InvalidDataException("O modo local de teste só pode ligar a este computador.");
        }
        // Colons and spaces are removed and letters uppercased, so "ab:cd:…" becomes "ABCD…";
        // outside local mode exactly 64 hex digits are required.
        var fingerprint = pin.Replace(":", "").Replace(" ", "").ToUpperInvariant();
        if (!local && (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Falta um certificado SHA-256 válido em client-server.json.");
        // In local mode, localhost is replaced by 127.0.0.1.
        return new(local && host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ? "127.0.0.1" : host, uri.Port, fingerprint, local);
    }
}
