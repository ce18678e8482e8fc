using System;

namespace ZalvaTix
{
    // What a ZalvaTix shape's Alt Text is: nothing, a keyword, or a link and whether it
    // will be loaded.
    internal static class MarkerLink
    {
        internal static MarkerKind Classify(string alt)
        {
            if (string.IsNullOrEmpty(alt)) return MarkerKind.Empty;
            if (string.Equals(alt, "info", StringComparison.OrdinalIgnoreCase)) return MarkerKind.Info;
            if (IsInstalledKeyword(alt)) return MarkerKind.Installed;
            Uri u;
            if (!Uri.TryCreate(alt, UriKind.Absolute, out u)) return MarkerKind.Malformed;
            // Only https links to zalvatix.com, or a subdomain of it, are loaded.
            string host = u.Host;
            if (u.Scheme != Uri.UriSchemeHttps || (host != "zalvatix.com" && !host.EndsWith(".zalvatix.com", StringComparison.Ordinal)))
                return MarkerKind.Blocked;
            return MarkerKind.Link;
        }

        internal static bool IsInstalledKeyword(string alt)
        {
            return string.Equals(alt, "installed", StringComparison.OrdinalIgnoreCase);
        }
    }
}
