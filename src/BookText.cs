using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace LiteratureClock;

// A book line with a highlighter band behind the time, on every line that the time covers.
public sealed class BookText : Decorator
{
    private readonly TextBlock line;
    private readonly Run time;
    private readonly Brush accent;

    public BookText(TextBlock line, Run time, Brush accent)
    {
        this.line = line;
        this.time = time;
        this.accent = accent;
        // As the Child, the line stays in the logical tree and is drawn above the bands.
        Child = line;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Each caret edge of the run adds its point to the band of the line it sits on, so a
        // wrapped time gets one band per line.
        var bands = new Dictionary<double, Rect>();
        var toThis = line.TransformToVisual(this);
        for (var offset = 0; offset <= time.Text.Length; offset++)
        {
            var position = time.ContentStart.GetPositionAtOffset(offset);
            // The trailing edge of the previous character, then the leading edge of the next.
            foreach (var direction in new[] { LogicalDirection.Backward, LogicalDirection.Forward })
            {
                if (offset == 0 && direction == LogicalDirection.Backward || offset == time.Text.Length && direction == LogicalDirection.Forward) continue;
                var edge = toThis.TransformBounds(position.GetCharacterRect(direction));
                if (edge.IsEmpty) continue;
                var key = Math.Round(edge.Top);
                bands[key] = bands.TryGetValue(key, out var band) ? Rect.Union(band, edge) : edge;
            }
        }
        foreach (var band in bands.Values)
            if (band.Width > 0)
                dc.DrawRectangle(accent, null, new Rect(band.Left - 4, band.Top + band.Height * .2, band.Width + 8, band.Height * .7));
    }
}
