using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Zaldelin.App.Services;

/// <summary>
/// Decides whether the interception root is trusted, by fingerprint rather than by name.
/// </summary>
public static class CertificateTrust
{
    /// <summary>Case and separators in the details view differ from anything we compute ourselves.</summary>
    public static string NormaliseFingerprint(string fingerprint)
        => (fingerprint ?? "").Replace(":", "").Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// An empty or null fingerprint is never trusted.
    /// </summary>
    public static bool IsTrusted(string sha256)
    {
        var wanted = NormaliseFingerprint(sha256);
        if (wanted.Length == 0) return false;

        return Contains(StoreLocation.CurrentUser, wanted)
               || Contains(StoreLocation.LocalMachine, wanted);
    }

    private static bool Contains(StoreLocation location, string wanted)
    {
        try
        {
            // OpenExistingOnly keeps a check from creating a store that is not there.
            using var store = new X509Store(StoreName.Root, location);
            store.Open(OpenFlags.OpenExistingOnly);

            foreach (var certificate in store.Certificates)
            {
                // Each enumerated certificate is disposed as soon as it has been hashed, matched
                // or not.
                using (certificate)
                {
                    // Hashes the raw DER bytes; ToHexString gives uppercase, matching the
                    // normalised input.
                    if (Convert.ToHexString(SHA256.HashData(certificate.RawData)) == wanted)
                    {
                        return true;
                    }
                }
            }
        }
        catch (CryptographicException)
        {
            // A store we cannot open is one we cannot confirm; fall through.
        }

        return false;
    }

    /// <summary>Add the certificate (a certificate with no private key) to this user's roots.</summary>
    public static bool Trust(string pem)
    {
        // Re-created from the raw bytes so only the public certificate is added to the store.
        using var byPem = X509Certificate2.CreateFromPem(pem.AsSpan());
        using var certificate = new X509Certificate2(byPem.RawData);

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        // Only the current user's store is written; machine roots are never added here.
        try
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Remove the interception root from this user's trust store. Only ever a certificate whose
    /// subject names Zaldelin: this method is reachable from a public method that takes an
    /// arbitrary fingerprint, and removing someone else's root is not something that should be one
    /// caller away.
    /// </summary>
    public static bool Remove(string sha256)
    {
        var wanted = NormaliseFingerprint(sha256);
        if (wanted.Length == 0) return false;

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        try
        {
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

            var removed = false;
            foreach (var certificate in store.Certificates)
            {
                using (certificate)
                {
                    if (Convert.ToHexString(SHA256.HashData(certificate.RawData)) != wanted) continue;
                    // Both the hash and a Zaldelin subject must match before a certificate is
                    // removed.
                    if (!certificate.Subject.Contains("Zaldelin", StringComparison.Ordinal)) continue;

                    store.Remove(certificate);
                    removed = true;
                }
            }
            // False when nothing matched, as well as when the store could not be opened.
            return removed;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
