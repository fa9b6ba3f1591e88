/*
 * Builds the value of an Authorization or Proxy-Authorization header. Answer reads realm, nonce,
 * opaque and qop from the challenge with Quoted, hashes username:realm:password and method:uri
 * with MD5, and combines them with the nonce into the response. A missing realm or nonce is used
 * as an empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Telraria.Sip.Protocol;

/// <summary>
/// HTTP digest (MD5, with qop=auth when the challenge offers it) for a 401 or 407 challenge.
/// </summary>
internal static class DigestAuth
{
    /// <summary>The header value that answers the challenge for this method and URI.</summary>
    public static string Answer(string challenge, string method, string uri, string username, string password)
    {
        var realm = Quoted(challenge, "realm") ?? string.Empty;
        var nonce = Quoted(challenge, "nonce") ?? string.Empty;
        var opaque = Quoted(challenge, "opaque");
        var qop = Quoted(challenge, "qop");
        var ha1 = Md5($"{username}:{realm}:{password}");
        var ha2 = Md5($"{method}:{uri}");
        var value = $"Digest username=\"{username}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", algorithm=MD5";
        // qop=auth is used only when "auth" is one of the comma-separated options, so a challenge
        // offering only "auth-int" gets the form without qop.
        if (qop is not null && qop.Split(',').Any(q => q.Trim() == "auth"))
        {
            // A new random client nonce of 16 hex digits on every call; nc stays at 1 because each
            // answer uses a fresh cnonce.
            var cnonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            const string nc = "00000001";
            value += $", response=\"{Md5($"{ha1}:{nonce}:{nc}:{cnonce}:auth:{ha2}")}\", qop=auth, nc={nc}, cnonce=\"{cnonce}\"";
        }
        else
        {
            // Without qop the response is MD5 of ha1:nonce:ha2.
            value += $", response=\"{Md5($"{ha1}:{nonce}:{ha2}")}\"";
        }
        return opaque is null ? value : value + $", opaque=\"{opaque}\"";
    }

    /// <summary>A parameter of the challenge, quoted or not.</summary>
    public static string? Quoted(string header, string name)
    {
        // The name must follow the start, a space or a comma, so asking for "nonce" never matches
        // inside "cnonce"; a quoted value comes back without quotes, and an unquoted one runs to
        // the next space or comma.
        var match = System.Text.RegularExpressions.Regex.Match(header, $@"(?:^|[\s,]){name}=(""([^""]*)""|[^\s,]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        return match.Groups[2].Success ? match.Groups[2].Value : match.Groups[1].Value;
    }

    private static string Md5(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
