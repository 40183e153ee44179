/*
 * Issues and checks product keys shaped like a compact JWS: three base64url segments holding a
 * JSON header, a JSON payload and an ECDSA SHA-256 signature over the first two segments. Sign
 * writes a fixed ES256/VBK header and a payload naming the product, the edition and an optional
 * buyer email. IsAccepted checks that header, the product claim and the signature against a PEM
 * public key, which is the embedded one by default.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CybeVo.Core.Licensing;

public static class ProductKey
{
    public const string ProductId = "cybevo";

    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETiXJDCSzb+pNe2bpAK4akaw7lflK\nUu+FVXmoh3FjvNp3wI3D5G8Onnf5rcWnZCsH5yOWwu8teG5usFGN2J3U5Q==\n-----END PUBLIC KEY-----";

    public static bool IsAccepted(string? token) => IsAccepted(token, PublicKeyPem);

    /// <summary>
    /// The signature is verified over the segment text exactly as received, so a token whose JSON
    /// was re-encoded fails even with identical claims. The edition and buyer claims are not
    /// checked, and any decoding, JSON or key import failure yields false rather than an exception.
    /// </summary>
    public static bool IsAccepted(string? token, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return false;
        }

        var segments = token.Trim().Split('.');
        if (segments.Length != 3)
        {
            return false;
        }

        try
        {
            using var header = JsonDocument.Parse(Decode(segments[0]));
            var alg = header.RootElement;
            if (!alg.TryGetProperty("alg", out var a) || a.GetString() != "ES256")
            {
                return false;
            }

            alg = header.RootElement;
            if (!alg.TryGetProperty("typ", out var typ) || typ.GetString() != "VBK")
            {
                return false;
            }

            using var body = JsonDocument.Parse(Decode(segments[1]));
            alg = body.RootElement;
            if (!alg.TryGetProperty("product", out var product) || product.GetString() != ProductId)
            {
                return false;
            }

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            var signed = Encoding.ASCII.GetBytes(segments[0] + "." + segments[1]);
            // The fixed-field format means the signature is the raw r and s values concatenated,
            // which is the same form Sign produces.
            return ecdsa.VerifyData(signed, Decode(segments[2]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException or ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    public static string Sign(ECDsa privateKey, string edition = "test", string? buyer = null)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        var body = new Dictionary<string, string> { ["product"] = ProductId, ["edition"] = edition };
        if (!string.IsNullOrWhiteSpace(buyer))
        {
            var email = buyer.Trim();
            // A buyer value is accepted only after trimming and only with no space and at least
            // one @, so a blank buyer leaves the claim out while a malformed one throws.
            if (email.Contains(' ') || !email.Contains('@'))
            {
                throw new ArgumentException("A buyer key needs the checkout email.", nameof(buyer));
            }

            body["buyer"] = email;
        }

        var header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"ES256\",\"typ\":\"VBK\"}"));
        var json = JsonSerializer.Serialize(body);
        var payload = B64(Encoding.UTF8.GetBytes(json));
        var signed = header + "." + payload;
        var sig = privateKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signed + "." + B64(sig);
    }

    private static byte[] Decode(string segment)
    {
        // Converts base64url to standard base64 and restores the padding: a 6-character segment
        // gets two = signs and a 7-character one gets one, while a length of 1 modulo 4 can never
        // be valid base64.
        var s = segment.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 0: break;
            default: throw new FormatException("Bad base64url length.");
        }

        return Convert.FromBase64String(s);
    }

    private static string B64(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
