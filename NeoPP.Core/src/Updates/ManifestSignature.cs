using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace NeoPP.Core.Updates;

/// <summary>
/// Prüft die Signatur der Update-Liste — und damit die Auslieferung.
/// Geprüft wird mit dem ÖFFENTLICHEN Schlüssel: Er steckt in der App, der
/// geheime Schlüssel ist nicht vorhanden. Die Signatur der Liste deckt
/// jede in ihr genannte Datei ab — eine Änderung bricht die Prüfung.
/// </summary>
public static class ManifestSignature
{
    /// <summary>Öffentlicher Schlüssel für die Prüfung der Update-Liste.</summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPJYvDVCkzCIrQR1gN7REYnqaNv8k\n" +
        "RwmFj/dQOAxkL28J4bBgIUfW/ArIh96Tz6eI7PdjQnpWec8yz4Vi6XSopw==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Signatur ok? Jedes Problem damit — <c>false</c> verwerfen.</summary>
    public static bool Verify(
        ReadOnlySpan<byte> manifest, string signatureBase64,
        string publicKeyPem = PublicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64))
        {
            return false;
        }
        byte[] sig;
        try
        {
            // Surrounding whitespace of the .sig file, such as a trailing newline, is removed
            // before decoding.
            sig = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }
        // ECDSA-P-256 roh (r||s) = 64, DER max. ~72 — alles andere ist Müll.
        if (sig.Length is < 8 or > 80)
        {
            return false;
        }
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            // Only a 256-bit key is accepted. A PEM for another curve size returns false without
            // verifying.
            if (key.KeySize != 256)
            {
                return false;
            }
            // The manifest is hashed with SHA-256, and the signature must be DER-encoded. A raw
            // 64-byte r||s signature fails here.
            return key.VerifyData(manifest, sig,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lädt die Liste UND ihre Signatur und prüft sie.
    /// Gibt den Text frei, sonst wirft sie <see cref="HttpRequestException"/> oder
    /// <see cref="InvalidDataException"/> bei fehlender bzw. ungültiger Signatur.
    /// </summary>
    public static async Task<string> FetchVerifiedAsync(
        HttpClient http, string url, CancellationToken ct = default)
    {
        // Liste und Signatur nacheinander holen, jeweils am Cache vorbei.
        byte[] manifest = await GetBytesAsync(http, url, ct).ConfigureAwait(false);
        string sig;
        try
        {
            sig = Encoding.ASCII.GetString(
                await GetBytesAsync(http, url + ".sig", ct).ConfigureAwait(false));
        }
        catch (HttpRequestException ex)
        {
            // A .sig that cannot be fetched is reported like a bad signature. A failure to fetch
            // the list itself still surfaces as HttpRequestException.
            throw new InvalidDataException(
                "Die Update-Liste ist nicht signiert – Update abgelehnt.", ex);
        }
        if (!Verify(manifest, sig))
        {
            throw new InvalidDataException(
                "Die Signatur der Update-Liste ist ungültig – Update abgelehnt.");
        }
        // The check runs on the raw bytes as downloaded. The text is decoded only after it passed.
        return Encoding.UTF8.GetString(manifest);
    }

    private static async Task<byte[]> GetBytesAsync(
        HttpClient http, string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Fetched without cache so a proxy cannot pair a stale list with a newer .sig, or the
        // reverse. The two are loaded in separate requests.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // ContentLength is null when the server sends no length. The lifted comparison is then
        // false, so no size limit applies. The limit is 8 MiB = 8,388,608 bytes.
        if (response.Content.Headers.ContentLength > 8 * 1024 * 1024)
        {
            throw new InvalidDataException("Update-Liste zu groß.");
        }
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }
}
