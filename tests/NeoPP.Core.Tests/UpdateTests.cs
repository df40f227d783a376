/*
 * Tests for the update check, which reads a release list as JSON, picks the neopp program entry
 * and turns it into an UpdateOffer. They also cover the version ordering it relies on and the
 * ECDSA signature guarding that list. Each test builds its own keys, JSON and local HTTP server,
 * so the tests share no state. The expected values pin down parsing, normalisation and every
 * rejection case.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using NeoPP.Core.Updates;

namespace NeoPP.Core.Tests;

public class UpdateTests
{
    /// <summary>
    /// 64 lowercase hex digits. The first test feeds it uppercased and still expects this lowercase
    /// form, so Evaluate normalises the hash.
    /// </summary>
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Puts a decoy "other" entry before neopp in a programs array. The optional url and sha let
    /// the rejection tests break one field at a time.
    /// </summary>
    private static string Latest(string version, string commit, string url = "https://x.example/neopp.zip", string sha = Sha)
        => $$$"""{"programs":[{"name":"other"},{"name":"neopp","version":"{{{version}}}","commit":"{{{commit}}}","files":{"exe":{"url":"{{{url}}}","sha256":"{{{sha}}}"}} }]}""";

    [Fact]
    public void Evaluate_offers_newer_version_with_all_fields()
    {
        // Here programs is an object keyed "NeoPP" rather than an array. The expected offer takes
        // archive_url over url, passes size 42 through and parses built_at.
        var json = $$$"""
            {"programs":{"NeoPP":{"version":"1.3.0","commit":"abc","version_label":"1.3 Frühling","built_at":"2024-05-01T10:00:00Z",
              "files":{"exe":{"archive_url":"https://x.example/a.zip","url":"http://alt","sha256":"{{{Sha.ToUpperInvariant()}}}","size":42}} }} }
            """;
        var expected = new UpdateOffer("1.3.0", "abc", "1.3 Frühling", "https://x.example/a.zip", Sha, 42,
            new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero));
        Assert.Equal(expected, UpdateCheck.Evaluate(json, "1.2.9+abc"));
    }

    /// <summary>
    /// Equal numbers fall back to the commit stamp. The label then shows seven characters of the
    /// remote commit. A local stamp that is a prefix of the remote one counts as the same build, a
    /// local version with no stamp is never offered, and an older number is never offered.
    /// </summary>
    [Theory]
    [InlineData("1.3.0", "abc1234", "1.2.0+abc1234", "1.3.0")]
    [InlineData("1.2.0", "a4aacb59.0624f15f5cd3", "1.2.0+a4aacb59.1111", "1.2.0 (a4aacb5, neue Icons)")]
    [InlineData("1.2.0", "bbbbbbbb.0624", "1.2.0+a4aacb59.1111", "1.2.0 (bbbbbbb)")]
    [InlineData("1.2.0", "a4aacb59.0624f15f5cd3", "1.2.0+a4aacb59", null)] // Präfix = gleicher Stempel
    [InlineData("1.2.0", "bbbbbbbb", "1.2.0", null)] // ohne lokalen Stempel
    [InlineData("1.1.0", "bbbbbbbb", "1.2.0+a4aacb59", null)] // nie herabstufen
    public void Evaluate_compares_number_then_stamp(string version, string commit, string local, string? label)
        => Assert.Equal(label, UpdateCheck.Evaluate(Latest(version, commit), local)?.Label);

    /// <summary>
    /// Rejects plain http, a relative path, and a hash that is not 64 hex digits.
    /// </summary>
    [Theory]
    [InlineData("http://x.example/neopp.zip", Sha)]
    [InlineData("neopp.zip", Sha)]
    [InlineData("https://x.example/neopp.zip", "0123")]
    public void Evaluate_rejects_non_https_url_and_bad_sha(string url, string sha)
        => Assert.Null(UpdateCheck.Evaluate(Latest("9.0", "abc", url, sha), "1.0+def"));

    /// <summary>
    /// 1.2 equals 1.2.0 and 1.10 beats 1.9, so parts compare as numbers. A prerelease ranks below
    /// its release, and rc10 ranks below rc2. The blanks and the "x" in " x.1 " still compare equal
    /// to 0.1.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("2.0.1-beta", "2.0.1", -1)]
    [InlineData("2.0.1", "2.0.1-rc", 1)]
    [InlineData("1.0-rc10", "1.0-rc2", -1)]
    [InlineData(" x.1 ", "0.1", 0)]
    public void CompareVersions_numeric_then_prerelease(string a, string b, int sign)
        => Assert.Equal(sign, Math.Sign(UpdateCheck.CompareVersions(a, b)));

    private static string Sign(ECDsa key, byte[] data, DSASignatureFormat format = DSASignatureFormat.Rfc3279DerSequence)
        => Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, format));

    [Theory]
    [InlineData("ok", true)]
    [InlineData("changed", false)]
    [InlineData("p1363", false)]
    [InlineData("empty", false)]
    [InlineData("garbage", false)]
    [InlineData("short", false)]
    [InlineData("p384", false)]
    [InlineData("builtin", false)]
    public void Verify_accepts_only_der_p256_signature_of_the_exact_bytes(string kind, bool expected)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var data = "{\"programs\":[]}"u8.ToArray();
        var pem = kind == "p384" ? other.ExportSubjectPublicKeyInfoPem() : key.ExportSubjectPublicKeyInfoPem();
        var sig = kind switch
        {
            "p1363" => Sign(key, data, DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
            "empty" => " ",
            "garbage" => "kein base64!",
            "short" => "AAAA",
            _ => Sign(key, data) + "\n",
        };
        // Changes one byte after signing, so the signature no longer covers the data.
        if (kind == "changed") data[0] = (byte)'[';
        Assert.Equal(expected, kind == "builtin" ? ManifestSignature.Verify(data, sig) : ManifestSignature.Verify(data, sig, pem));
    }

    [Theory]
    [InlineData(true, "ungültig")]
    [InlineData(false, "nicht signiert")]
    public async Task FetchVerifiedAsync_rejects_list_not_signed_by_builtin_key(bool withSig, string message)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var list = "{\"programs\":[]}"u8.ToArray();
        // Binding to port 0 finds a free port, then releases it for HttpListener.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
        tcp.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add(prefix);
        server.Start();
        var serve = Task.Run(async () =>
        {
            // Serves exactly two requests: the list, then the .sig, which is signed by a fresh key
            // or returns 404.
            for (var i = 0; i < 2; i++)
            {
                var ctx = await server.GetContextAsync();
                var body = !ctx.Request.Url!.AbsolutePath.EndsWith(".sig") ? list
                    : withSig ? Encoding.ASCII.GetBytes(Sign(key, list)) : null;
                if (body is null) ctx.Response.StatusCode = 404;
                else await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => ManifestSignature.FetchVerifiedAsync(http, prefix + "latest.json"));
        Assert.Contains(message, ex.Message);
        // Waits until the server task has handled both requests.
        await serve.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
