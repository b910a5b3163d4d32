// Stand-in for the SIPSorcery library, written from the project's call sites
// (003 TunnelSession.cs). Not the real SIPSorcery code.
// SIP message model (RFC 3261 section 7): URIs, name-addr fields, Via, headers, requests, responses.
using System.Globalization;
using System.Text;

namespace SIPSorcery.SIP;

public enum SIPMethodsEnum
{
    UNKNOWN, REGISTER, INVITE, ACK, BYE, CANCEL, REFER, NOTIFY, OPTIONS, INFO, UPDATE, SUBSCRIBE, MESSAGE, PRACK,
}

public static class SIPConstants
{
    public const string CRLF = "\r\n";
    public const string SIP_VERSION = "SIP/2.0";
    /// <summary>RFC 3261 branch prefix.</summary>
    public const string BRANCH_MAGIC = "z9hG4bK";
}

/// <summary>Fresh identifiers for calls, tags and transactions.</summary>
public static class CallProperties
{
    public static string CreateNewCallId() => Guid.NewGuid().ToString("N");
    public static string CreateNewTag() => Convert.ToHexStringLower(BitConverter.GetBytes(Random.Shared.NextInt64()));
    public static string CreateBranchId() => SIPConstants.BRANCH_MAGIC + Guid.NewGuid().ToString("N");
}

/// <summary>Ordered ";name=value" parameters (value null = a bare flag); names compare case-insensitively.</summary>
public sealed class SIPParameters
{
    private readonly List<KeyValuePair<string, string?>> _items = [];

    /// <summary>The value, "" for a bare flag, null when absent. Setting null adds a bare flag.</summary>
    public string? this[string name]
    {
        get
        {
            int i = IndexOf(name);
            return i < 0 ? null : _items[i].Value ?? "";
        }
        set
        {
            int i = IndexOf(name);
            if (i < 0) _items.Add(new(name, value));
            else _items[i] = new(name, value);
        }
    }

    public bool Has(string name) => IndexOf(name) >= 0;

    public void Remove(string name)
    {
        int i = IndexOf(name);
        if (i >= 0) _items.RemoveAt(i);
    }

    public int Count => _items.Count;

    private int IndexOf(string name) =>
        _items.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Parses "a=1;b;c=2" (a leading separator is allowed).</summary>
    public static SIPParameters Parse(string? text, char separator = ';')
    {
        var p = new SIPParameters();
        if (string.IsNullOrWhiteSpace(text)) return p;
        foreach (var part in SIPHeader.SplitOutsideQuotes(text, separator))
        {
            var item = part.Trim();
            if (item.Length == 0) continue;
            int eq = item.IndexOf('=');
            if (eq < 0) p._items.Add(new(item, null));
            else p._items.Add(new(item[..eq].Trim(), item[(eq + 1)..].Trim()));
        }
        return p;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        foreach (var (k, v) in _items)
        {
            sb.Append(';').Append(k);
            if (v is not null) sb.Append('=').Append(v);
        }
        return sb.ToString();
    }
}

/// <summary>A sip:/sips: URI: scheme:user@host[:port];params?headers (headers kept escaped, as written).</summary>
public sealed class SIPURI
{
    public string Scheme { get; set; } = "sip";
    public string? User { get; set; }
    /// <summary>host[:port].</summary>
    public string Host { get; set; } = "";
    public SIPParameters Parameters { get; private set; } = new();
    /// <summary>The part after '?', e.g. "Replaces=abc%3Bto-tag%3D1%3Bfrom-tag%3D2"; null when none.</summary>
    public string? Headers { get; set; }

    public SIPURI(string? user, string host, string scheme = "sip")
    {
        User = user;
        Host = host;
        Scheme = scheme;
    }

    public static SIPURI ParseSIPURI(string text)
    {
        var s = text.Trim();
        int colon = s.IndexOf(':');
        // A URI without a scheme colon, like a host without one, throws FormatException in this
        // stub, unlike SIPSorcery, where SIPURI.ParseSIPURI reports a malformed URI with
        // SIPValidationException, so a catch written against this stub would miss the library's
        // error.
        if (colon <= 0) throw new FormatException("Not a SIP URI: " + text);
        var uri = new SIPURI(null, "", s[..colon].ToLowerInvariant());
        var rest = s[(colon + 1)..];
        int at = rest.IndexOf('@');
        if (at >= 0)
        {
            uri.User = rest[..at];
            rest = rest[(at + 1)..];
        }
        int q = rest.IndexOf('?');
        if (q >= 0)
        {
            uri.Headers = rest[(q + 1)..];
            rest = rest[..q];
        }
        int semi = rest.IndexOf(';');
        if (semi >= 0)
        {
            uri.Parameters = SIPParameters.Parse(rest[(semi + 1)..]);
            rest = rest[..semi];
        }
        uri.Host = rest;
        if (uri.Host.Length == 0) throw new FormatException("SIP URI without host: " + text);
        return uri;
    }

    public static bool TryParse(string text, out SIPURI? uri)
    {
        try { uri = ParseSIPURI(text); return true; }
        catch (FormatException) { uri = null; return false; }
    }

    public override string ToString() =>
        Scheme + ":" + (string.IsNullOrEmpty(User) ? "" : User + "@") + Host + Parameters +
        (string.IsNullOrEmpty(Headers) ? "" : "?" + Headers);
}

/// <summary>A name-addr field as in From, To, Contact, Refer-To: "Name" &lt;uri&gt;;params.</summary>
public sealed class SIPUserField
{
    public string? Name { get; set; }
    public SIPURI URI { get; set; }
    public SIPParameters Parameters { get; private set; } = new();

    public SIPUserField(string? name, SIPURI uri, string? tag = null)
    {
        Name = name;
        URI = uri;
        if (tag is not null) Tag = tag;
    }

    public string? Tag
    {
        get => Parameters["tag"];
        set { if (value is null) Parameters.Remove("tag"); else Parameters["tag"] = value; }
    }

    public static SIPUserField ParseSIPUserField(string text)
    {
        var s = text.Trim();
        string? name = null;
        if (s.StartsWith('"'))
        {
            int end = 1;
            while (end < s.Length && s[end] != '"') end += s[end] == '\\' ? 2 : 1;
            name = s[1..Math.Min(end, s.Length)].Replace("\\\"", "\"").Replace("\\\\", "\\");
            s = end + 1 < s.Length ? s[(end + 1)..].Trim() : "";
        }
        int lt = s.IndexOf('<');
        if (lt >= 0)
        {
            int gt = s.IndexOf('>', lt);
            if (gt < 0) throw new FormatException("Unterminated '<' in: " + text);
            if (name is null && lt > 0) name = s[..lt].Trim();
            var field = new SIPUserField(string.IsNullOrEmpty(name) ? null : name, SIPURI.ParseSIPURI(s[(lt + 1)..gt]));
            field.Parameters = SIPParameters.Parse(s[(gt + 1)..]);
            return field;
        }
        // addr-spec form: parameters after the URI belong to the header, not the URI.
        int semi = s.IndexOf(';');
        var plain = new SIPUserField(name, SIPURI.ParseSIPURI(semi < 0 ? s : s[..semi]));
        if (semi >= 0) plain.Parameters = SIPParameters.Parse(s[(semi + 1)..]);
        return plain;
    }

    public override string ToString() =>
        (string.IsNullOrEmpty(Name) ? "" : "\"" + Name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" ") +
        "<" + URI + ">" + Parameters;
}

/// <summary>One Via value: SIP/2.0/UDP host:port;branch=...</summary>
public sealed class SIPViaHeader
{
    public string Transport { get; set; }
    public string SentBy { get; set; }
    public SIPParameters Parameters { get; private set; } = new();

    public SIPViaHeader(string sentBy, string branch, string transport = "UDP")
    {
        SentBy = sentBy;
        Transport = transport;
        Branch = branch;
    }

    public string? Branch
    {
        get => Parameters["branch"];
        set { if (value is null) Parameters.Remove("branch"); else Parameters["branch"] = value; }
    }

    public static SIPViaHeader ParseSIPViaHeader(string text)
    {
        var s = text.Trim();
        int sp = s.IndexOfAny([' ', '\t']);
        if (sp < 0) throw new FormatException("Bad Via: " + text);
        var proto = s[..sp];
        var rest = s[sp..].Trim();
        int semi = rest.IndexOf(';');
        var via = new SIPViaHeader((semi < 0 ? rest : rest[..semi]).Trim(), "", proto[(proto.LastIndexOf('/') + 1)..]);
        via.Parameters = SIPParameters.Parse(semi < 0 ? null : rest[(semi + 1)..]);
        return via;
    }

    public override string ToString() => SIPConstants.SIP_VERSION + "/" + Transport + " " + SentBy + Parameters;
}

/// <summary>
/// Message headers. The core ones are typed; every other header is kept in order as name/value
/// (<see cref="Get"/>, <see cref="Set"/>, <see cref="Add"/>). Compact forms are expanded on parse.
/// </summary>
public sealed class SIPHeader
{
    public List<SIPViaHeader> Vias { get; } = [];
    public SIPUserField? From { get; set; }
    public SIPUserField? To { get; set; }
    public string CallId { get; set; } = "";
    public int CSeq { get; set; }
    public SIPMethodsEnum CSeqMethod { get; set; }
    public List<SIPUserField> Contact { get; } = [];
    /// <summary>Written on requests only; -1 = omit.</summary>
    public int MaxForwards { get; set; } = -1;
    public string? ContentType { get; set; }
    /// <summary>As received; recomputed from the body when written.</summary>
    public int ContentLength { get; set; }
    /// <summary>All other headers, in order.</summary>
    public List<KeyValuePair<string, string>> Other { get; } = [];

    public string? Get(string name) =>
        Other.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    public IEnumerable<string> GetAll(string name) =>
        Other.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value);

    public void Add(string name, string value) => Other.Add(new(name, value));

    /// <summary>Replaces every header of this name (null removes them).</summary>
    public void Set(string name, string? value)
    {
        Remove(name);
        if (value is not null) Add(name, value);
    }

    public void Remove(string name) =>
        Other.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));

    public int? Expires
    {
        get => int.TryParse(Get("Expires"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
        set => Set("Expires", value?.ToString(CultureInfo.InvariantCulture));
    }

    public string? UserAgent
    {
        get => Get("User-Agent");
        set => Set("User-Agent", value);
    }

    private static readonly Dictionary<string, string> Compact = new(StringComparer.OrdinalIgnoreCase)
    {
        ["i"] = "Call-ID", ["f"] = "From", ["t"] = "To", ["v"] = "Via", ["m"] = "Contact", ["l"] = "Content-Length",
        ["c"] = "Content-Type", ["o"] = "Event", ["r"] = "Refer-To", ["b"] = "Referred-By", ["k"] = "Supported",
        ["s"] = "Subject", ["e"] = "Content-Encoding", ["u"] = "Allow-Events",
    };

    internal void Parse(string name, string value)
    {
        if (Compact.TryGetValue(name, out var full)) name = full;
        switch (name.ToLowerInvariant())
        {
            case "via":
                foreach (var v in SplitOutsideQuotes(value, ',')) Vias.Add(SIPViaHeader.ParseSIPViaHeader(v));
                break;
            case "from": From = SIPUserField.ParseSIPUserField(value); break;
            case "to": To = SIPUserField.ParseSIPUserField(value); break;
            case "call-id": CallId = value.Trim(); break;
            case "cseq":
                var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                CSeq = int.Parse(parts[0], CultureInfo.InvariantCulture);
                CSeqMethod = parts.Length > 1 ? SIPRequest.ParseMethod(parts[1]) : SIPMethodsEnum.UNKNOWN;
                break;
            case "contact":
                if (value.Trim() == "*") { Add("Contact", "*"); break; }
                foreach (var c in SplitOutsideQuotes(value, ',')) Contact.Add(SIPUserField.ParseSIPUserField(c));
                break;
            case "max-forwards": MaxForwards = int.Parse(value.Trim(), CultureInfo.InvariantCulture); break;
            case "content-type": ContentType = value.Trim(); break;
            case "content-length": ContentLength = int.Parse(value.Trim(), CultureInfo.InvariantCulture); break;
            default: Add(name, value.Trim()); break;
        }
    }

    internal void Write(StringBuilder sb, bool isRequest, int contentLength)
    {
        foreach (var v in Vias) Line(sb, "Via", v.ToString());
        if (isRequest && MaxForwards >= 0) Line(sb, "Max-Forwards", MaxForwards.ToString(CultureInfo.InvariantCulture));
        if (From is not null) Line(sb, "From", From.ToString());
        if (To is not null) Line(sb, "To", To.ToString());
        Line(sb, "Call-ID", CallId);
        Line(sb, "CSeq", CSeq.ToString(CultureInfo.InvariantCulture) + " " + SIPRequest.MethodName(CSeqMethod));
        foreach (var c in Contact) Line(sb, "Contact", c.ToString());
        foreach (var (k, v) in Other) Line(sb, k, v);
        if (contentLength > 0 && ContentType is not null) Line(sb, "Content-Type", ContentType);
        Line(sb, "Content-Length", contentLength.ToString(CultureInfo.InvariantCulture));
    }

    private static void Line(StringBuilder sb, string name, string value) =>
        sb.Append(name).Append(": ").Append(value).Append(SIPConstants.CRLF);

    /// <summary>Splits on a separator that is not inside double quotes or angle brackets.</summary>
    public static List<string> SplitOutsideQuotes(string text, char separator)
    {
        var parts = new List<string>();
        bool quoted = false;
        int angle = 0, start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '\\' && quoted) { i++; continue; }
            if (ch == '"') quoted = !quoted;
            else if (!quoted && ch == '<') angle++;
            else if (!quoted && ch == '>') angle = Math.Max(0, angle - 1);
            else if (!quoted && angle == 0 && ch == separator)
            {
                parts.Add(text[start..i]);
                start = i + 1;
            }
        }
        parts.Add(text[start..]);
        return parts;
    }
}

/// <summary>A SIP request or response. <see cref="ToString"/>/<see cref="ToBytes"/> write it on the wire.</summary>
public abstract class SIPMessage
{
    public SIPHeader Header { get; set; } = new();
    /// <summary>The body as text (SDP, sipfrag); null when empty.</summary>
    public string? Body { get; set; }

    protected abstract string FirstLine { get; }

    public override string ToString()
    {
        var body = Body ?? "";
        var sb = new StringBuilder();
        sb.Append(FirstLine).Append(SIPConstants.CRLF);
        Header.Write(sb, this is SIPRequest, Encoding.UTF8.GetByteCount(body));
        sb.Append(SIPConstants.CRLF).Append(body);
        return sb.ToString();
    }

    public byte[] ToBytes() => Encoding.UTF8.GetBytes(ToString());

    /// <summary>Parses one message; throws <see cref="FormatException"/> when it is not SIP.</summary>
    public static SIPMessage ParseSIPMessage(byte[] buffer)
    {
        int split = IndexOf(buffer, "\r\n\r\n"u8), gap = 4;
        if (split < 0) { split = IndexOf(buffer, "\n\n"u8); gap = 2; }
        if (split < 0) { split = buffer.Length; gap = 0; }
        var lines = Encoding.UTF8.GetString(buffer, 0, split).Replace("\r\n", "\n").Split('\n');
        if (lines.Length == 0 || lines[0].Length == 0) throw new FormatException("Empty SIP message.");

        SIPMessage msg = lines[0].StartsWith(SIPConstants.SIP_VERSION + " ", StringComparison.Ordinal)
            ? SIPResponse.FromStatusLine(lines[0])
            : SIPRequest.FromRequestLine(lines[0]);
        string? name = null, value = null;
        for (int i = 1; i <= lines.Length; i++)
        {
            var line = i < lines.Length ? lines[i] : "";
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && name is not null)
            {
                value += " " + line.Trim();   // folded continuation line
                continue;
            }
            if (name is not null) msg.Header.Parse(name, value!);
            name = null;
            if (line.Length == 0) continue;
            int colon = line.IndexOf(':');
            if (colon <= 0) throw new FormatException("Bad header line: " + line);
            name = line[..colon].Trim();
            value = line[(colon + 1)..];
        }

        int start = split + gap;
        int available = Math.Max(0, buffer.Length - start);
        int len = msg.Header.ContentLength > 0 ? Math.Min(msg.Header.ContentLength, available) : available;
        if (len > 0) msg.Body = Encoding.UTF8.GetString(buffer, start, len);
        if (string.IsNullOrEmpty(msg.Header.CallId))
            throw new FormatException("SIP message without Call-ID/CSeq.");
        return msg;
    }

    public static SIPMessage ParseSIPMessage(string text) => ParseSIPMessage(Encoding.UTF8.GetBytes(text));

    private static int IndexOf(byte[] haystack, ReadOnlySpan<byte> needle) => haystack.AsSpan().IndexOf(needle);
}

public sealed class SIPRequest : SIPMessage
{
    public SIPMethodsEnum Method { get; set; }
    /// <summary>The method as written (differs from <see cref="Method"/> only for UNKNOWN).</summary>
    public string MethodText { get; set; }
    public SIPURI URI { get; set; }

    public SIPRequest(SIPMethodsEnum method, SIPURI uri)
    {
        Method = method;
        MethodText = method.ToString();
        URI = uri;
    }

    /// <summary>The top Via's branch: the transaction id.</summary>
    public string? Branch => Header.Vias.Count > 0 ? Header.Vias[0].Branch : null;

    /// <summary>A new request with From/To/Call-ID/CSeq set; the transport adds Via and Max-Forwards when sent.</summary>
    public static SIPRequest GetRequest(SIPMethodsEnum method, SIPURI uri, SIPUserField to, SIPUserField from,
        string callId, int cseq)
    {
        var req = new SIPRequest(method, uri);
        req.Header.To = to;
        req.Header.From = from;
        req.Header.CallId = callId;
        req.Header.CSeq = cseq;
        req.Header.CSeqMethod = method;
        req.Header.MaxForwards = 70;
        return req;
    }

    public static SIPRequest ParseSIPRequest(string text) =>
        ParseSIPMessage(text) as SIPRequest ?? throw new FormatException("Not a SIP request.");

    internal static SIPRequest FromRequestLine(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || parts[2] != SIPConstants.SIP_VERSION) throw new FormatException("Bad request line: " + line);
        return new SIPRequest(ParseMethod(parts[0]), SIPURI.ParseSIPURI(parts[1])) { MethodText = parts[0] };
    }

    internal static SIPMethodsEnum ParseMethod(string text) =>
        text.Length > 0 && char.IsLetter(text[0]) && Enum.TryParse<SIPMethodsEnum>(text, false, out var m) ? m : SIPMethodsEnum.UNKNOWN;

    internal static string MethodName(SIPMethodsEnum m) => m.ToString();

    protected override string FirstLine => MethodText + " " + URI + " " + SIPConstants.SIP_VERSION;
}

public sealed class SIPResponse : SIPMessage
{
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; }

    public SIPResponse(int statusCode, string? reasonPhrase = null)
    {
        StatusCode = statusCode;
        ReasonPhrase = reasonPhrase ?? DefaultReason(statusCode);
    }

    public bool IsProvisional => StatusCode < 200;
    public bool IsSuccess => StatusCode is >= 200 and < 300;
    /// <summary>"486 Busy Here".</summary>
    public string Status => StatusCode.ToString(CultureInfo.InvariantCulture) + " " + ReasonPhrase;

    /// <summary>A response to <paramref name="req"/>: Via, From, To, Call-ID and CSeq copied (RFC 3261 8.2.6.2).</summary>
    public static SIPResponse GetResponse(SIPRequest req, int statusCode, string? reasonPhrase = null)
    {
        var resp = new SIPResponse(statusCode, reasonPhrase);
        resp.Header.Vias.AddRange(req.Header.Vias);
        resp.Header.From = req.Header.From;
        resp.Header.To = req.Header.To is null ? null : SIPUserField.ParseSIPUserField(req.Header.To.ToString());
        resp.Header.CallId = req.Header.CallId;
        resp.Header.CSeq = req.Header.CSeq;
        resp.Header.CSeqMethod = req.Header.CSeqMethod;
        return resp;
    }

    public static SIPResponse ParseSIPResponse(string text) =>
        ParseSIPMessage(text) as SIPResponse ?? throw new FormatException("Not a SIP response.");

    internal static SIPResponse FromStatusLine(string line)
    {
        var parts = line.Split(' ', 3);
        if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var code))
            throw new FormatException("Bad status line: " + line);
        return new SIPResponse(code, parts.Length > 2 ? parts[2].Trim() : "");
    }

    public static string DefaultReason(int code) => code switch
    {
        100 => "Trying", 180 => "Ringing", 181 => "Call Is Being Forwarded", 182 => "Queued", 183 => "Session Progress",
        200 => "OK", 202 => "Accepted", 302 => "Moved Temporarily",
        400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found",
        405 => "Method Not Allowed", 407 => "Proxy Authentication Required", 408 => "Request Timeout",
        480 => "Temporarily Unavailable", 481 => "Call/Transaction Does Not Exist", 486 => "Busy Here",
        487 => "Request Terminated", 488 => "Not Acceptable Here", 491 => "Request Pending",
        500 => "Server Internal Error", 501 => "Not Implemented", 503 => "Service Unavailable",
        600 => "Busy Everywhere", 603 => "Decline", 604 => "Does Not Exist Anywhere",
        _ => code < 200 ? "Progress" : code < 300 ? "OK" : "Error",
    };

    protected override string FirstLine =>
        SIPConstants.SIP_VERSION + " " + StatusCode.ToString(CultureInfo.InvariantCulture) + " " + ReasonPhrase;
}
