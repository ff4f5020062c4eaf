/*
 * Checks a Base64 license key by treating it as an RSA signature and accepting it when it verifies
 * with SHA-256, against the embedded public key, for any of this machine's adapter addresses
 * joined to a fixed suffix. GetMacAddresses supplies the candidate addresses both to
 * IsLicenseValid and to GetMacAddressText, which formats the first one for display. Failures along
 * the way give false or fallback text instead of an exception.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace LicenseCheck
{
internal static class LicenseValidator
{
    /// <summary>
    /// Only the public key is embedded; it is loaded into a fresh RSA provider on each validation
    /// call.
    /// </summary>
    private const string PublicKeyXml = "<RSAKeyValue><Modulus>pnzq//QhJSxKYOkiFDxanQSHpKUDs5kIyrd7yWUOnieEKOpvoRavgMfpm9z14H3DyMsDyVaI2tDYPcBMXP2bIecFwkHvEDEYmCvuDsQwTCzeUR4RObCVNwIzK83mfNsChARedaDw7i5ZV7OdXYiDT1nGcpA4eE44k7NHCHLppL7KartjpnCe+9Q20HR6HHwX/MVUmPYois+7SZE7oSS1V3v5u1oV/eE77qhMVfuYH+QaoadjgNj4jSLHSG9V32qSZcGx6JMVy+7Ng+oxLka/AkrYk0TcwGLTd6mhZaRsrfqMiRuI9MEsfTIbLTBjm8d8P3mXD1eloWq7x5jPOwK6rQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    public const string SignatureSuffix = "LanraBex_Beschattungsautomatik";

    /// <summary>
    /// Returns true when the decoded key verifies for at least one adapter address, so a key signed
    /// for one adapter works while that adapter is present, whatever its position in the list.
    /// </summary>
    public static bool IsLicenseValid(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return false;
        }
        try
        {
            // Malformed Base64 throws a FormatException, which the outer catch turns into false.
            byte[] signature = Convert.FromBase64String(licenseKey.Trim());
            string[] macAddresses = GetMacAddresses();
            if (macAddresses == null || macAddresses.Length == 0)
            {
                return false;
            }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKeyXml);
                foreach (string mac in macAddresses)
                {
                    // The signed text is the 12 hex digits, a colon and the suffix, e.g.
                    // 001A2B3C4D5E:<suffix>, so the signer must use the same colon-free address
                    // form.
                    string payload = mac.ToUpperInvariant() + ":" + SignatureSuffix;
                    byte[] data = Encoding.UTF8.GetBytes(payload);
                    if (VerifySignature(rsa, data, signature))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries three verification calls in turn, each in its own try so an exception from one falls
    /// through to the next; the first success returns true.
    /// </summary>
    private static bool VerifySignature(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
    {
        try
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                // Verifies a precomputed SHA-256 digest, naming the hash algorithm by its
                // identifier string.
                if (rsa.VerifyHash(hash, "2.16.840.1.101.3.4.2.1", signature))
                {
                    return true;
                }
            }
        }
        catch
        {
        }
        try
        {
            using (SHA256 sha = SHA256.Create())
            {
                if (rsa.VerifyData(data, sha, signature))
                {
                    return true;
                }
            }
        }
        catch
        {
        }
        try
        {
            // Resolves the identifier by name at runtime; a null result skips this attempt.
            string oid = CryptoConfig.MapNameToOID("SHA256");
            if (oid != null && rsa.VerifyData(data, oid, signature))
            {
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Inserts a colon before every even index after 0, so 001A2B3C4D5E becomes 00:1A:2B:3C:4D:5E.
    /// </summary>
    public static string GetMacAddressText()
    {
        try
        {
            string[] macAddresses = GetMacAddresses();
            if (macAddresses != null && macAddresses.Length > 0)
            {
                string mac = macAddresses[0];
                StringBuilder builder = new StringBuilder();
                for (int index = 0; index < mac.Length; index++)
                {
                    if (index > 0 && index % 2 == 0)
                    {
                        builder.Append(':');
                    }
                    builder.Append(mac[index]);
                }
                return builder.ToString();
            }
        }
        catch
        {
        }
        return "UNBEKANNT";
    }

    /// <summary>
    /// Keeps non-loopback, non-tunnel adapters whose address is 6 bytes and not all zero, as 12
    /// uppercase hex digits; Distinct drops duplicates, and order follows the system enumeration.
    /// </summary>
    private static string[] GetMacAddresses()
    {
        try
        {
            return (from adapter in NetworkInterface.GetAllNetworkInterfaces()
                where adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel && adapter.GetPhysicalAddress() != null && adapter.GetPhysicalAddress().GetAddressBytes().Length == 6 && adapter.GetPhysicalAddress().GetAddressBytes().Any((byte value) => value != 0)
                select adapter.GetPhysicalAddress().ToString().ToUpperInvariant() into mac
                where !string.IsNullOrEmpty(mac) && mac.Length == 12
                select mac).Distinct().ToArray();
        }
        catch
        {
            // An enumeration failure counts as no addresses, which callers treat as invalid or
            // unknown.
            return new string[0];
        }
    }
}
}
