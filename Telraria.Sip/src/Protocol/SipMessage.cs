/*
 * Parses and builds SIP messages as plain text. Parse reads the start line and the headers into an
 * ordered list, expanding compact names and splitting comma-separated Via, Record-Route and Route
 * values. ToString writes the message back with a Content-Length computed from the body. Header
 * lookups ignore case and return the first match; Add appends and Set replaces. The static helpers
 * pull tags, branches, URIs and user parts out of header values, and Response copies the headers a
 * reply must echo.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Telraria.Sip.Protocol;

/// <summary>
/// One SIP request or response: start line, headers in their order, and a text body.
/// </summary>
internal sealed class SipMessage
{
    /// <summary>
    /// One-letter compact names are expanded at parse time, so a lookup such as
    /// this["Content-Length"] also finds a header sent as "l:".
    /// </summary>
    private static readonly Dictionary<string, string> CompactNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["v"] = "Via", ["f"] = "From", ["t"] = "To", ["i"] = "Call-ID", ["m"] = "Contact",
        ["l"] = "Content-Length", ["c"] = "Content-Type", ["k"] = "Supported", ["r"] = "Refer-To",
    };

    public string? Method { get; private init; }
    public string RequestUri { get; set; } = string.Empty;
    public int StatusCode { get; private init; }
    public string ReasonPhrase { get; private init; } = string.Empty;
    public List<(string Name, string Value)> Headers { get; } = new();
    public string Body { get; set; } = string.Empty;

    public bool IsRequest => Method is not null;
    /// <summary>
    /// Code and reason phrase, e.g. "486 Busy Here", used in logs and as an end reason.
    /// </summary>
    public string Status => $"{StatusCode} {ReasonPhrase}";

    public static SipMessage Request(string method, string uri) => new() { Method = method, RequestUri = uri };

    /// <summary>
    /// A response that copies Via, From, To, Call-ID and CSeq from the request, plus its
    /// Record-Route for a response that builds a dialog.
    /// </summary>
    public static SipMessage Response(SipMessage request, int code, string reason, string? toTag = null)
    {
        var response = new SipMessage { StatusCode = code, ReasonPhrase = reason };
        foreach (var (name, value) in request.Headers)
        {
            // Record-Route is echoed only on codes 101 to 299; other headers, such as Contact, are
            // left for the caller to add.
            if (name is "Via" or "From" or "Call-ID" or "CSeq" || (name == "Record-Route" && code is > 100 and < 300))
                response.Add(name, value);
            else if (name == "To")
                response.Add(name, toTag is null || value.Contains(";tag=") ? value : $"{value};tag={toTag}");
        }
        return response;
    }

    /// <summary>
    /// The first header with that name in any case, or null when there is none, since the default
    /// tuple's Value is null.
    /// </summary>
    public string? this[string name] => Headers.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    public IEnumerable<string> All(string name) =>
        Headers.Where(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value);

    public SipMessage Add(string name, string value)
    {
        Headers.Add((name, value));
        return this;
    }

    /// <summary>
    /// Removes every header of that name in any case and appends the new one at the end, so its
    /// position changes.
    /// </summary>
    public SipMessage Set(string name, string value)
    {
        Headers.RemoveAll(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return Add(name, value);
    }

    public string CallId => this["Call-ID"] ?? string.Empty;
    /// <summary>
    /// "42 INVITE" gives 42 here and INVITE in CSeqMethod; a missing or malformed CSeq gives 0 and
    /// an empty string.
    /// </summary>
    public int CSeq => int.TryParse(this["CSeq"]?.Split(' ')[0], out var n) ? n : 0;
    public string CSeqMethod => this["CSeq"]?.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
    /// <summary>
    /// The branch of the topmost Via, which is stored first because Parse keeps header order.
    /// </summary>
    public string Branch => Param(this["Via"], "branch") ?? string.Empty;
    public string? FromTag => Param(this["From"], "tag");
    public string? ToTag => Param(this["To"], "tag");

    /// <summary>The value of ;name=value in a header, e.g. the tag of From or the branch of Via.</summary>
    public static string? Param(string? header, string name)
    {
        if (header is null) return null;
        // The value ends at ;, a comma, > or white space, and surrounding double quotes are
        // trimmed, e.g. ;tag="ab" gives ab.
        var match = Regex.Match(header, $@";\s*{Regex.Escape(name)}=([^;,>\s]+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim('"') : null;
    }

    /// <summary>The URI of a name-addr: what stands between &lt; and &gt;, or the value up to its parameters.</summary>
    public static string Uri(string? nameAddr)
    {
        if (string.IsNullOrEmpty(nameAddr)) return string.Empty;
        var open = nameAddr.IndexOf('<');
        if (open >= 0)
        {
            var close = nameAddr.IndexOf('>', open);
            // An unclosed < takes the rest of the value.
            return nameAddr[(open + 1)..(close < 0 ? nameAddr.Length : close)];
        }
        var semi = nameAddr.IndexOf(';');
        return (semi < 0 ? nameAddr : nameAddr[..semi]).Trim();
    }

    /// <summary>The user part of a SIP URI, e.g. "1002" for sip:1002@host;transport=udp.</summary>
    public static string User(string? nameAddr)
    {
        var uri = Uri(nameAddr);
        var colon = uri.IndexOf(':');
        var at = uri.IndexOf('@');
        // The text after the first colon up to @, or to the end when there is no @, e.g.
        // "sip:host" gives host; with no colon the slice starts at 0.
        return at > colon ? uri[(colon + 1)..at] : uri[(colon + 1)..];
    }

    /// <summary>
    /// Removes every ;tag= parameter, so stored From and To values can have the current tag
    /// appended later.
    /// </summary>
    public static string WithoutTag(string value) => Regex.Replace(value, @";\s*tag=[^;>\s]*", string.Empty);

    public static SipMessage? Parse(string text)
    {
        var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var head = split < 0 ? text : text[..split];
        var lines = head.Split("\r\n");
        var start = lines[0].Split(' ', 3);
        // Fewer than three space-separated parts is not a start line; the third part keeps its
        // spaces, so a reason such as "Busy Here" stays whole.
        if (start.Length < 3) return null;

        SipMessage message;
        if (start[0] == "SIP/2.0")
        {
            if (!int.TryParse(start[1], out var code)) return null;
            message = new SipMessage { StatusCode = code, ReasonPhrase = start[2] };
        }
        else
        {
            // Anything not starting with SIP/2.0 is taken as a request, and its third part, the
            // version, is not checked.
            message = Request(start[0], start[1]);
        }

        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            // colon <= 0 also covers a line that starts with a colon.
            if (colon <= 0)
            {
                // A line that starts with white space continues the previous header.
                if (line.Length > 0 && char.IsWhiteSpace(line[0]) && message.Headers.Count > 0)
                {
                    var (name, value) = message.Headers[^1];
                    message.Headers[^1] = (name, value + " " + line.Trim());
                }
                continue;
            }
            var headerName = line[..colon].Trim();
            headerName = CompactNames.GetValueOrDefault(headerName, headerName);
            var headerValue = line[(colon + 1)..].Trim();
            // Via and Contact may carry several values on one line; each is kept on its own.
            if (headerName is "Via" or "Record-Route" or "Route")
                foreach (var part in SplitList(headerValue)) message.Add(headerName, part);
            else
                message.Add(headerName, headerValue);
        }
        // The body is everything after the blank line, whatever Content-Length says.
        if (split >= 0) message.Body = text[(split + 4)..];
        return message;
    }

    /// <summary>
    /// Splits on commas outside angle brackets, e.g. "&lt;sip:p1;lr&gt;, &lt;sip:p2;lr&gt;" yields
    /// two trimmed values, and a value without commas yields itself.
    /// </summary>
    private static IEnumerable<string> SplitList(string value)
    {
        int depth = 0, from = 0;
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '<') depth++;
            else if (value[i] == '>') depth--;
            else if (value[i] == ',' && depth == 0)
            {
                yield return value[from..i].Trim();
                from = i + 1;
            }
        }
        yield return value[from..].Trim();
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(IsRequest ? $"{Method} {RequestUri} SIP/2.0\r\n" : $"SIP/2.0 {StatusCode} {ReasonPhrase}\r\n");
        // Any stored Content-Length is skipped and a new one is written last from the UTF-8 byte
        // count of Body, so it always matches the body sent.
        foreach (var (name, value) in Headers.Where(h => h.Name != "Content-Length"))
            sb.Append(name).Append(": ").Append(value).Append("\r\n");
        sb.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(Body)).Append("\r\n\r\n").Append(Body);
        return sb.ToString();
    }
}
