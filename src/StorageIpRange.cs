using System.Net;
using System.Net.Sockets;

namespace Dravonix.Sdk.ObjectStorage;

/// <summary>
/// A dependency-free IPv4/IPv6 CIDR mask built on the <see cref="IPAddress"/> parser,
/// so there is no third-party CIDR class and no parallel IP parser.
/// </summary>
public sealed class StorageIpRange
{
    private readonly byte[] _network;
    private readonly int _prefixLength;
    private readonly AddressFamily _family;

    private StorageIpRange(byte[] network, int prefixLength, AddressFamily family, string canonical)
    {
        _network = network;
        _prefixLength = prefixLength;
        _family = family;
        Canonical = canonical;
    }

    /// <summary>The canonical "address/prefix" form, for issuance-time validation proof and diagnostics.</summary>
    public string Canonical { get; }

    /// <summary>
    /// Try to parse "address" or "address/prefix", canonicalizing the network. A missing prefix
    /// becomes the family's full-host length (/32 IPv4, /128 IPv6).
    /// </summary>
    /// <param name="text">The candidate CIDR or bare IP literal; a trimmed, non-empty value is required.</param>
    /// <param name="range">The canonicalized range, or null when the text is rejected.</param>
    /// <returns>True when the text is a well-formed IPv4/IPv6 address with an in-range prefix; false otherwise.</returns>
    public static bool TryParse(string? text, out StorageIpRange? range)
    {
        range = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var value = text.Trim();
        var slash = value.IndexOf('/', StringComparison.Ordinal);
        var addressText = slash < 0 ? value : value.Substring(0, slash);
        if (!TryParseAddress(addressText, out var address) || address is null)
        {
            return false;
        }

        // Any accepted address is IPv4 or IPv6, so a non-IPv4 family means a 128-bit maximum.
        var maxPrefix = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var prefixLength = maxPrefix;
        if (slash >= 0)
        {
            var prefixText = value.Substring(slash + 1);
            if (!int.TryParse(prefixText, out prefixLength))
            {
                return false;
            }

            // The prefix must lie between 0 and the family maximum. "/33" on IPv4 fails, and "/0"
            // covers the whole family.
            if (prefixLength < 0 || prefixLength > maxPrefix)
            {
                return false;
            }
        }

        var masked = Mask(address.GetAddressBytes(), prefixLength);
        range = new StorageIpRange(masked, prefixLength, address.AddressFamily, $"{new IPAddress(masked)}/{prefixLength}");
        return true;
    }

    /// <summary>Try to parse a bare host address (no prefix). A "/" anywhere is rejected.</summary>
    /// <param name="text">The candidate IPv4/IPv6 literal; a trimmed, non-empty value is required and a "/" rejects it.</param>
    /// <param name="address">The parsed address (IPv4 or IPv6), or null when the text is rejected.</param>
    /// <returns>True when the text is a well-formed IPv4 or IPv6 literal; false otherwise.</returns>
    public static bool TryParseAddress(string? text, out IPAddress? address)
    {
        address = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var value = text.Trim();
        if (value.Contains('/', StringComparison.Ordinal))
        {
            // A bare address carries no prefix length; a slash is a CIDR, not an address.
            return false;
        }

        if (!IPAddress.TryParse(value, out var parsed))
        {
            return false;
        }

        if (parsed.AddressFamily != AddressFamily.InterNetwork && parsed.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return false;
        }

        address = parsed;
        return true;
    }

    /// <summary>True when this range covers the given caller address. Mixed families never match.</summary>
    /// <param name="callerIp">The caller address to test, or null/empty (which never matches).</param>
    /// <returns>True when the parsed address is in the same family and within the network + prefix length.</returns>
    public bool Contains(string? callerIp)
    {
        if (!TryParseAddress(callerIp, out var address))
        {
            return false;
        }

        if (address is null || address.AddressFamily != _family)
        {
            return false;
        }

        // The caller address is masked with this range's prefix, then compared bytewise with the
        // stored network.
        var masked = Mask(address.GetAddressBytes(), _prefixLength);
        return masked.AsSpan().SequenceEqual(_network);
    }

    private static byte[] Mask(byte[] address, int prefixLength)
    {
        var masked = new byte[address.Length];
        for (var i = 0; i < address.Length; i++)
        {
            // This counts the prefix bits still unconsumed at byte i. Full bytes are copied, bytes
            // past the prefix are zeroed, and the boundary byte keeps only its top bits. For /20
            // at byte 2, bitsLeft is 4, the mask is 0xF0, and 0x37 becomes 0x30.
            var bitsLeft = prefixLength - (i * 8);
            masked[i] = bitsLeft >= 8 ? address[i]
                : bitsLeft <= 0 ? (byte)0
                : (byte)(address[i] & (0xff << (8 - bitsLeft)));
        }

        return masked;
    }
}
