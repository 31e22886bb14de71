/*
 * Normalizes a line before comparison: a trailing CR is stripped when IgnoreEol is set, and
 * otherwise the line is copied into a caller-owned scratch buffer with ASCII case folded and space
 * runs collapsed or dropped.
 */
namespace RennoBex.Core.Text;

public sealed class LineCompare
{
    public bool IgnoreEol { get; init; } = true;
    public bool IgnoreSpaceChange { get; init; }
    public bool IgnoreAllSpace { get; init; }
    public bool IgnoreCase { get; init; }
    // Shift-JIS text: double-byte characters are copied untouched.
    internal bool Cp932 { get; init; }

    /// <summary>
    /// Returns this same instance when the flag already matches, so the common path allocates
    /// nothing.
    /// </summary>
    internal LineCompare For(bool cp932)
    {
        if (cp932 == Cp932) return this;
        return new LineCompare
        {
            IgnoreEol = IgnoreEol,
            IgnoreSpaceChange = IgnoreSpaceChange,
            IgnoreAllSpace = IgnoreAllSpace,
            IgnoreCase = IgnoreCase,
            Cp932 = cp932
        };
    }

    internal bool Plain => !IgnoreSpaceChange && !IgnoreAllSpace && !IgnoreCase;

    internal ReadOnlySpan<byte> Normalize(ReadOnlySpan<byte> line, ref byte[] tmp)
    {
        if (IgnoreEol && line.Length > 0 && line[^1] == (byte)'\r') line = line[..^1];
        if (Plain) return line;
        // Output never exceeds the input length; the returned span aliases tmp and lasts only
        // until the next call with it.
        if (tmp.Length < line.Length) tmp = new byte[line.Length * 2];
        int n = 0;
        bool pendingSpace = false, trailByte = false;
        foreach (byte c in line)
        {
            byte b = c;
            // A lead byte (0x81–0x9F, 0xE0–0xFC) and its trail byte are copied as a pair, so a
            // trail byte in the A–Z range is not case-folded.
            if (Cp932 && (trailByte || (b >= 0x81 && b <= 0x9F) || (b >= 0xE0 && b <= 0xFC)))
            {
                if (pendingSpace && IgnoreSpaceChange && n > 0) tmp[n++] = (byte)' ';
                pendingSpace = false;
                tmp[n++] = b;
                trailByte = !trailByte;
                continue;
            }
            bool space = b == ' ' || b == '\t' || (b == '\r' && !IgnoreEol);
            if (space && (IgnoreAllSpace || IgnoreSpaceChange)) { pendingSpace = true; continue; }
            // A pending space is emitted only between content, so with IgnoreSpaceChange "  a \t b
            // " becomes "a b".
            if (pendingSpace && IgnoreSpaceChange && n > 0) tmp[n++] = (byte)' ';
            pendingSpace = false;
            if (IgnoreCase && b >= 'A' && b <= 'Z') b += 32;
            tmp[n++] = b;
        }
        return tmp.AsSpan(0, n);
    }
}
