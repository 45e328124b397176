/*
 * Resolves the caller of an HTTP request to an AuthUser by validating a Microsoft Entra bearer
 * token. GetUser reads the token and configuration, and TryValidateJwt checks audience, tenant,
 * lifetime, issuer and algorithm before verifying the RS256 signature against the tenant's
 * published keys. Identity claims are read only after the signature passes. Signing keys are
 * downloaded and kept for six hours in static fields that all instances share. A token that fails
 * any check yields the anonymous guest user.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;
using FennoFen.Api.Models;

namespace FennoFen.Api.Services;

public sealed class EntraUserContext(IConfiguration configuration)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient HttpClient = new();
    private static readonly SemaphoreSlim KeyCacheLock = new(1, 1);
    /// <summary>
    /// These fields hold the last good key set and its expiry. They start empty and expired, so the
    /// first token triggers a download.
    /// </summary>
    private static IReadOnlyList<JsonWebKeyRecord> _cachedKeys = [];
    private static DateTimeOffset _cachedKeysUntil = DateTimeOffset.MinValue;

    public AuthUser GetUser(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(authorization) || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return new AuthUser("anonymous", "Guest", null, null, false);
        }

        var token = authorization["Bearer ".Length..].Trim();
        // The environment variables are checked before configuration.
        var clientId = Environment.GetEnvironmentVariable("Entra__ClientId") ?? configuration["Entra:ClientId"];
        var tenantId = Environment.GetEnvironmentVariable("Entra__TenantId") ?? configuration["Entra:TenantId"];
        var instance = configuration["Entra:Instance"] ?? "https://login.microsoftonline.com";
        using var document = TryValidateJwt(token, clientId, tenantId, instance);
        if (document is null)
        {
            return new AuthUser("anonymous", "Guest", null, null, false);
        }

        var tenant = ReadString(document, "tid");
        // The subject is taken from oid, then sub, then preferred_username. A token with none of
        // these gives a guest that keeps the tenant.
        var subject = ReadString(document, "oid") ?? ReadString(document, "sub") ?? ReadString(document, "preferred_username");
        if (string.IsNullOrWhiteSpace(subject))
        {
            return new AuthUser("anonymous", "Guest", null, tenant, false);
        }

        var preferred = ReadString(document, "preferred_username") ?? ReadString(document, "upn") ?? ReadString(document, "email");
        var displayName = ReadString(document, "name") ?? preferred ?? "Microsoft Entra user";
        // The id is tenant-qualified when a tid exists: tid "t1" and oid "o1" give "t1:o1".
        var id = string.IsNullOrWhiteSpace(tenant) ? subject : $"{tenant}:{subject}";
        return new AuthUser(id, displayName, preferred, tenant, true);
    }

    private static JsonDocument? TryValidateJwt(string token, string? clientId, string? tenantId, string instance)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return null;
        }

        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }

        // The header is disposed on every path. The payload is returned on success, so it is not
        // under using, and each rejection disposes it by hand.
        using var header = TryReadJsonSegment(parts[0]);
        var payload = TryReadJsonSegment(parts[1]);
        if (header is null || payload is null)
        {
            payload?.Dispose();
            return null;
        }

        // The claim checks run first, so a token that fails them never triggers a key download.
        if (!TokenMatchesConfiguredApp(payload, clientId, tenantId) ||
            !TokenHasValidLifetime(payload) ||
            !TokenHasValidIssuer(payload, tenantId))
        {
            payload.Dispose();
            return null;
        }

        var algorithm = ReadString(header, "alg");
        var keyId = ReadString(header, "kid");
        // Only RS256 with a key id passes; any other alg, including none, is rejected.
        if (!"RS256".Equals(algorithm, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(keyId))
        {
            payload.Dispose();
            return null;
        }

        // Key ids match case-sensitively. An unknown kid, or an empty key cache, rejects the
        // token.
        var key = GetSigningKeys(tenantId, instance).FirstOrDefault(candidate => keyId.Equals(candidate.KeyId, StringComparison.Ordinal));
        if (key is null || !VerifySignature(parts, key))
        {
            payload.Dispose();
            return null;
        }

        return payload;
    }

    /// <summary>
    /// Any decoding or JSON parse error returns null instead of throwing.
    /// </summary>
    private static JsonDocument? TryReadJsonSegment(string segment)
    {
        try
        {
            var bytes = Base64UrlDecode(segment);
            return JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadString(JsonDocument document, string propertyName) =>
        document.RootElement.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A value that is not a whole number in Int64 range reads as missing.
    /// </summary>
    private static long? ReadUnixTime(JsonDocument document, string propertyName) =>
        document.RootElement.TryGetProperty(propertyName, out var value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt64(out var unixSeconds)
            ? unixSeconds
            : null;

    private static bool TokenMatchesConfiguredApp(JsonDocument document, string? clientId, string? tenantId)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return false;
        }

        var audience = ReadString(document, "aud");
        // A missing or non-string aud, such as an array, reads as null and fails here.
        if (!clientId.Equals(audience, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A blank tenant or "common" accepts tokens from any tenant.
        if (string.IsNullOrWhiteSpace(tenantId) || tenantId.Equals("common", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return tenantId.Equals(ReadString(document, "tid"), StringComparison.OrdinalIgnoreCase);
    }

    private static bool TokenHasValidLifetime(JsonDocument document)
    {
        const int allowedClockSkewSeconds = 300;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var expires = ReadUnixTime(document, "exp");
        // A missing exp is rejected. With the 300-second skew and now = 1000, exp = 701 passes and
        // exp = 700 fails.
        if (expires is null || expires.Value <= now - allowedClockSkewSeconds)
        {
            return false;
        }

        var notBefore = ReadUnixTime(document, "nbf");
        // A missing nbf is allowed, and nbf may be up to 300 seconds ahead.
        return notBefore is null || notBefore.Value <= now + allowedClockSkewSeconds;
    }

    private static bool TokenHasValidIssuer(JsonDocument document, string? tenantId)
    {
        var actualTenant = ReadString(document, "tid");
        var issuer = ReadString(document, "iss");
        if (string.IsNullOrWhiteSpace(actualTenant) || string.IsNullOrWhiteSpace(issuer))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(tenantId) && !tenantId.Equals("common", StringComparison.OrdinalIgnoreCase) && !tenantId.Equals(actualTenant, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The issuer must be the v2.0 or v1 form built from the token's own tid. These hosts are
        // fixed and do not follow the configured instance.
        var expectedV2 = "https://login.microsoftonline.com/" + actualTenant + "/v2.0";
        var expectedV1 = "https://sts.windows.net/" + actualTenant + "/";
        return issuer.Equals(expectedV2, StringComparison.OrdinalIgnoreCase) ||
               issuer.Equals(expectedV1, StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<JsonWebKeyRecord> GetSigningKeys(string? tenantId, string instance)
    {
        var now = DateTimeOffset.UtcNow;
        if (_cachedKeysUntil > now && _cachedKeys.Count > 0)
        {
            return _cachedKeys;
        }

        KeyCacheLock.Wait();
        try
        {
            // The check repeats inside the lock because another thread may have refreshed the
            // cache while this one waited.
            if (_cachedKeysUntil > now && _cachedKeys.Count > 0)
            {
                return _cachedKeys;
            }

            var tenant = string.IsNullOrWhiteSpace(tenantId) ? "common" : tenantId;
            var keysUrl = $"{instance.TrimEnd('/')}/{tenant}/discovery/v2.0/keys";
            // GetAwaiter().GetResult() blocks the calling thread until the download finishes.
            var json = HttpClient.GetStringAsync(keysUrl).GetAwaiter().GetResult();
            using var document = JsonDocument.Parse(json);
            var keys = document.RootElement.GetProperty("keys")
                .EnumerateArray()
                .Select(ReadJwk)
                .Where(key => key is not null)
                .Cast<JsonWebKeyRecord>()
                .ToArray();
            _cachedKeys = keys;
            // The expiry counts from the time captured before waiting for the lock. An empty key
            // set is stored, but the Count check refetches it on the next call.
            _cachedKeysUntil = now.AddHours(6);
            return _cachedKeys;
        }
        catch
        {
            // On a network or parse failure, the previous keys are returned, possibly expired or
            // empty. The expiry is left as it is, so the next call tries again.
            return _cachedKeys;
        }
        finally
        {
            KeyCacheLock.Release();
        }
    }

    private static JsonWebKeyRecord? ReadJwk(JsonElement element)
    {
        // A key without string kid, n and e values is dropped.
        if (!element.TryGetProperty("kid", out var kid) || kid.ValueKind != JsonValueKind.String ||
            !element.TryGetProperty("n", out var modulus) || modulus.ValueKind != JsonValueKind.String ||
            !element.TryGetProperty("e", out var exponent) || exponent.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var keyId = kid.GetString();
        var modulusValue = modulus.GetString();
        var exponentValue = exponent.GetString();
        return string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(modulusValue) || string.IsNullOrWhiteSpace(exponentValue)
            ? null
            : new JsonWebKeyRecord(keyId, modulusValue, exponentValue);
    }

    private static bool VerifySignature(string[] parts, JsonWebKeyRecord key)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Base64UrlDecode(key.Modulus),
                Exponent = Base64UrlDecode(key.Exponent)
            });
            // The signature covers the ASCII text "header.payload" exactly as sent, hashed with
            // SHA-256 and padded with PKCS#1 v1.5.
            var data = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
            var signature = Base64UrlDecode(parts[2]);
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            // Malformed key material or signature bytes count as an invalid signature.
            return false;
        }
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url strips. A 22-character segment gets (4 - 2) % 4 = 2
        // '=' characters, and a 24-character one gets none. A length with remainder 1 still
        // throws, which the callers catch.
        normalized = normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');
        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// The modulus and exponent stay base64url-encoded here and are decoded at verification.
    /// </summary>
    private sealed record JsonWebKeyRecord(string KeyId, string Modulus, string Exponent);
}
