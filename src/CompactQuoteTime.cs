using System.Text.RegularExpressions;
using System.Text;
using System.Globalization;

namespace LiteratureClock;

// Separates an indivisible clock from adjacent quotation punctuation.
internal sealed class CompactQuoteTime // exposes parsed time display segments.
{
    // Recognizes digit clocks with an optional minute part separated by a colon or dot.
    const string Clock = @"\p{Nd}{1,2}(?:\p{Zs}*[:：.]\p{Zs}*\p{Nd}{2})?"; // keeps the clock digits together.
    const string Meridiem =
        "(?:[ap]m|[ap]\\.\\p{Zs}*m\\.?|[πμ]μ|[πμ]\\.\\p{Zs}*μ\\.?" +
        "|صباحًا|صباحاً|مساءً|مساء|[صم]|утра|дня|вечера|ночи)";
    /// <summary>
    /// A bare "7:30" with no marker matches here, because the day-part prefix is optional.
    /// </summary>
    const string EastAsian = @"(?:(?:午前|午後|凌晨|早上|上午|中午|下午|晚上|傍晚)\p{Zs}*)?(?:\p{Nd}{1,2}[時时点點](?:\p{Nd}{1,2}[分]?|半)?|\p{Nd}{1,2}[:：]\p{Nd}{2})";
    /// <summary>
    /// Anchored at both ends, so the whole time string must be one clock with only punctuation
    /// around it; "(7:30 pm)," splits into "(", "7:30 pm" and "),".
    /// </summary>
    static readonly Regex Compact = new(
        @"\A((?:[«‹]\p{Zs}+|\p{P})*?)(" + Clock + @"\p{Zs}*" + Meridiem +
        @"|\p{Nd}{1,2}\p{Zs}*h(?:\p{Zs}*\p{Nd}{2})?|" + Clock + @"\p{Zs}*Uhr|" + EastAsian +
        @"|\p{Nd}{1,2}\.\p{Nd}{2})((?:\p{Zs}+[»›]|\p{P})*)\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Matches quotation punctuation at the end of the preceding text.
    static readonly Regex Leading = new(@"(?:[«‹]\p{Zs}+|\p{P})+\z");
    // Matches punctuation, spaced closing guillemets and narrowly spaced high punctuation at the start of the following text.
    static readonly Regex Trailing = new(@"\A(?:\p{P}|\p{Zs}+[»›]|[\u00a0\u202f\u2009]+[!?:;])*");
    // Also accepts spaced French high punctuation.
    static readonly Regex FrenchTrailing = new(@"\A(?:\p{P}|\p{Zs}+[»›!?:;])*");

    /// <summary>
    /// Taken in order, the five parts always concatenate back to before + time + after.
    /// </summary>
    readonly string before, prefix, time, suffix, after;
    CompactQuoteTime(string before, string prefix, string time, string suffix, string after)
        => (this.before, this.prefix, this.time, this.suffix, this.after)
            = (before, prefix, time, suffix, after);

    // Splits a time and its adjacent punctuation from the surrounding text; returns null when the time is not compact.
    internal static CompactQuoteTime? Parse(string before, string time, string after, string locale)
    {
        var match = Compact.Match(time);
        if (!match.Success) return null;
        // Only the punctuation run that ends the preceding text moves into the prefix; without
        // one, split is before.Length and nothing moves.
        var punctuation = Leading.Match(before);
        var split = punctuation.Success ? punctuation.Index : before.Length;
        // The comparison is ordinal and case-sensitive, so any locale starting "fr" accepts spaced
        // high punctuation.
        var trailing = locale.StartsWith("fr", StringComparison.Ordinal) ? FrenchTrailing : Trailing;
        // Both trailing patterns can match empty, so the length is 0 when nothing qualifies.
        var suffix = trailing.Match(after).Length;
        return new CompactQuoteTime(before[..split],
            before[split..] + match.Groups[1].Value, match.Groups[2].Value,
            match.Groups[3].Value + after[..suffix], after[suffix..]);
    }

    // The time together with its attached punctuation.
    internal string Text => prefix + time + suffix;

    // Returns the text before, the time and the text after; when kept together, the time and its punctuation are bound with word joiners.
    internal (string prefix, string time, string suffix) DisplayParts(bool keepTogether)
        => keepTogether ? (before + Join(prefix) + (prefix.Length > 0 ? "\u2060" : ""),
            Join(time), (suffix.Length > 0 ? "\u2060" : "") + Join(suffix) + after)
        : (before + prefix, time, suffix + after);

    /// <summary>
    /// Works on text elements, so combining marks stay with their base; empty text returns empty.
    /// </summary>
    static string Join(string text)
    { // binds text elements together
        var result = new StringBuilder(); // will hold the joined text
        var enumerator = StringInfo.GetTextElementEnumerator(text); // provides text elements
        string? previous = null; // remembers the last element
        while (enumerator.MoveNext()) { // moves to the next element
            var current = enumerator.GetTextElement(); // provides the current element
            // Inserts a word joiner between elements that would not otherwise stay together.
            if (previous is not null && !ShapesTogether(previous[0], current[0]))
                result.Append('\u2060'); // adds the word joiner
            result.Append(current); // appends the element
            previous = current; // carries the element forward.
        }
        return result.ToString(); // returns the joined text
    }

    /// <summary>
    /// Only the first char of each element is compared, so an element starting with a surrogate
    /// pair always gets a joiner. Join("7:30pm") yields 7, WJ, :, WJ, 30, WJ, pm.
    /// </summary>
    static bool ShapesTogether(char left, char right)
    {
        // Keeps numerals whole; letters of the same script stay together except CJK ideographs.
        if (char.IsDigit(left) && char.IsDigit(right)) return true;
        // Characters from U+3400 to U+9FFF stand apart even beside each other.
        if (char.IsLetter(left) && char.IsLetter(right) && (left <= 0x7F) == (right <= 0x7F)) // compares only like scripts
            return !(left is >= '\u3400' and <= '\u9fff') && !(right is >= '\u3400' and <= '\u9fff');
        return false;
    }
}
