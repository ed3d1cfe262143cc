namespace LiteratureClock;
// Filters out empty strings while preserving their order.
internal static class TextExtensions // encapsulates reusable collection helpers.
{
    /// <summary>
    /// Also skips null elements; the array is read only once enumeration begins.
    /// </summary>
    public static IEnumerable<string> WhereNonEmpty( // selects non-empty strings.
        this string[] values) // supplies candidate strings.
    {
        foreach (var p in values) // considers every candidate.
            if (!string.IsNullOrEmpty(p)) yield return p; // emits present values lazily.
    }
}
