/*
 * Builds three chart widgets that draw themselves with Cairo inside GTK drawing areas: monthly
 * sales bars with a leads line, horizontal funnel bars, and a doughnut with a legend. Each public
 * method returns a widget whose draw callback recomputes its layout from the current width and
 * height on every draw, so the charts rescale with their container. Grid, muted-text and cyan
 * colours are read from the Adwaita style manager inside the draw callbacks, so a theme switch
 * shows on the next redraw. Shared helpers parse hex colours, place Pango text, round axis maxima
 * and fill rounded rectangles.
 */
using Cairo;
using Gtk;
using Pango;
using PangoCairo;
using Adw;
using Context = Cairo.Context;

namespace Telronex.Desk.Views;

// Cairo bar+line, horizontal-bar and donut charts for Activity A, following the light/dark theme.
internal static class ActivityACharts
{
    static (double r, double g, double b) Rgb(string hex)
    {
        // Expects at least six hex digits after an optional '#', with no alpha part; "#5c6389"
        // gives (0x5c, 0x63, 0x89) each divided by 255.
        var h = hex.TrimStart('#');
        return (Convert.ToInt32(h[..2], 16) / 255d, Convert.ToInt32(h.Substring(2, 2), 16) / 255d, Convert.ToInt32(h.Substring(4, 2), 16) / 255d);
    }
    static void Color(Context cr, string hex, double a = 1)
    {
        var (r, g, b) = Rgb(hex);
        cr.SetSourceRgba(r, g, b, a);
    }
    static bool Light => !StyleManager.GetDefault().GetDark();
    static string Muted => Light ? "#5c6389" : "#b0b0b0";
    static string Grid => Light ? "#e3e0fa" : "#333333";
    static string Cyan => Light ? "#0c6a86" : "#00d4e8";

    static void Text(Context cr, string s, double x, double y, double size, string color, double align = 0)
    {
        var layout = PangoCairo.Functions.CreateLayout(cr);
        layout.SetFontDescription(FontDescription.FromString("Sans " + size.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "px"));
        layout.SetText(s, -1);
        layout.GetPixelSize(out int w, out int h);
        Color(cr, color);
        // The align argument is a fraction of the text width: 0 starts at x, .5 centres on x, 1
        // ends at x; y is always the vertical centre of the text.
        cr.MoveTo(x - w * align, y - h / 2d);
        PangoCairo.Functions.ShowLayout(cr, layout);
    }

    static double Nice(double max)
    {
        // Zero or negative maxima give 1, so later divisions by the scale never hit zero.
        if (max <= 0) return 1;
        var exp = Math.Pow(10, Math.Floor(Math.Log10(max)));
        // Rounds up to 1, 2, 2.5, 5 or 10 times the power of ten below max; for 37 the exponent is
        // 10 and the first step reaching 37 is 5, giving 50.
        foreach (var n in new[] { 1, 2, 2.5, 5, 10 })
            if (n * exp >= max) return n * exp;
        return 10 * exp;
    }
    static string Short(double v) => v.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture);

    // a drawing area with Cairo added, the draw func delegating to a width/height closure
    static DrawingArea Area(int height, Action<Context, double, double> draw)
    {
        var a = DrawingArea.New();
        a.SetContentHeight(height);
        a.SetHexpand(true);
        // GTK passes integer pixel sizes; the closure receives them as doubles.
        a.SetDrawFunc((_, cr, w, h) => draw(cr, w, h));
        return a;
    }

    static void RoundRect(Context cr, double x, double y, double w, double h, double r)
    {
        // Clamping to half the shorter side keeps the four corner arcs from overlapping on thin or
        // short bars.
        r = Math.Min(r, Math.Min(w, h) / 2);
        // Clears any earlier path so the first arc does not draw a line from a leftover current
        // point.
        cr.NewPath();
        cr.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
        cr.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
        cr.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
        cr.Arc(x + r, y + r, r, Math.PI, 3 * Math.PI / 2);
        cr.ClosePath();
        cr.Fill();
    }

    // legend: a little squared swatch + label, like the .aa-legend swatch squares
    static Widget Legend(IEnumerable<(string color, string label)> items)
    {
        var row = Box.New(Orientation.Horizontal, 14);
        row.SetHalign(Align.Center);
        row.SetMarginTop(8);
        foreach (var (color, label) in items)
        {
            var item = Box.New(Orientation.Horizontal, 6);
            var swatch = DrawingArea.New();
            swatch.SetContentWidth(36); swatch.SetContentHeight(11); swatch.SetDrawFunc((_, cr, w, h) => { Color(cr, color); cr.Rectangle(0, 0, w, h); cr.Fill(); });
            swatch.SetValign(Align.Center);
            item.Append(swatch);
            item.Append(Ui.Label(label, "ory-aa-muted-s", false));
            row.Append(item);
        }
        return row;
    }

    // ---------------------------------------------------------------- combo

    public static Widget SalesByMonth(IReadOnlyList<string> months, IReadOnlyList<double> amounts,
                                      IReadOnlyList<int> leads, string salesLabel, string leadsLabel)
    {
        var acc = Light ? "#5B57E0" : "#8B88FF";
        // Also true for an empty amounts list, which drops the bars, the right axis and the sales
        // legend entry.
        var noSales = !amounts.Any(a => a > 0);   // only leads logged: cyan only
        var box = Box.New(Orientation.Vertical, 0);
        box.Append(Area(200, (cr, w, h) =>
        {
            // bottom is the plot height, not a coordinate: the height minus the top margin and
            // 24px reserved for month labels.
            double axis = 44, right = noSales ? 8 : 34, top = 8, bottom = h - top - 24;
            double plotW = w - axis - right;
            // At least 1 so the slot width stays finite when there are no months.
            int n = Math.Max(1, months.Count);
            var maxAmt = Nice(amounts.DefaultIfEmpty(0).Max());
            var maxLead = Nice(Math.Max(1, leads.DefaultIfEmpty(0).Max()));

            // gridlines + axis labels (left = sales, right = leads only while both exist)
            cr.LineWidth = 1;
            for (int s = 0; s <= 4; s++)
            {
                // Rounding then adding .5 puts the 1px line on a pixel centre so it stays crisp;
                // s=0 is the baseline and s=4 the top.
                double y = Math.Round(top + bottom - bottom * s / 4) + .5;
                Color(cr, Grid);
                cr.MoveTo(axis, y);
                cr.LineTo(axis + plotW, y);
                cr.Stroke();
                // With no sales the left axis carries the leads scale instead.
                Text(cr, noSales ? Short(maxLead * s / 4d) : Short(maxAmt * s / 4d), axis - 6, y, 11, Muted, 1);
                if (!noSales) Text(cr, Short(maxLead * s / 4d), axis + plotW + 6, y, 11, Muted, 0);
            }

            double step = plotW / n;
            for (int i = 0; i < months.Count; i++)
            {
                double x = axis + step * i;
                // amounts and leads are indexed by month position, so both must be at least as
                // long as months.
                if (!noSales && amounts[i] > 0)                 // bars only where something sold
                {
                    // maxAmt is never below the real maximum, so bars never exceed the plot
                    // height.
                    double h2 = bottom * amounts[i] / maxAmt;
                    Color(cr, acc);
                    RoundRect(cr, x + step * .2, top + bottom - h2, step * .6, h2, 6);
                }
                Text(cr, months[i], x + step / 2, top + bottom + 13, 11, Muted, .5);
            }

            // leads line (overlay, cyan) + dots
            Color(cr, Cyan);
            cr.LineWidth = 2.4;
            for (int i = 0; i < months.Count; i++)
            {
                // Points sit at each slot centre, which is also the centre of the bar drawn from
                // .2 to .8 of the slot.
                double x = axis + step * i + step / 2, y = top + bottom - bottom * leads[i] / maxLead;
                if (i == 0) cr.MoveTo(x, y); else cr.LineTo(x, y);
            }
            cr.Stroke();
            for (int i = 0; i < months.Count; i++)
            {
                double y = top + bottom - bottom * leads[i] / maxLead;
                // Each dot is filled straight away; Fill clears the path, so no line joins one dot
                // to the next.
                cr.Arc(axis + step * i + step / 2, y, 3.5, 0, 2 * Math.PI);
                cr.Fill();
            }
        }));
        box.Append(Legend(noSales ? [(Cyan, leadsLabel)] : [(acc, salesLabel), (Cyan, leadsLabel)]));
        return box;
    }

    // ---------------------------------------------------------------- funnel

    public static Widget Funnel(IReadOnlyList<string> labels, IReadOnlyList<int> values)
    {
        string[] colors = ["#67d8f0", "#4f6ff5", "#7b3fdb", "#22c55e", "#f0b429"];
        return Area(220, (cr, w, h) =>
        {
            double top = 6, left = 92, right = 10, bottom = h - top - 24;
            double plotW = w - left - right;
            var max = Nice(Math.Max(1, values.DefaultIfEmpty(0).Max()));
            // Up to six gridlines; with a maximum of 5 there are five whole-number steps, and
            // since max is at least 1 the tick count is never zero.
            int ticks = (int)Math.Min(max, 6);
            cr.LineWidth = 1;
            for (int t = 0; t <= ticks; t++)
            {
                double x = Math.Round(left + plotW * t / ticks) + .5;
                Color(cr, Grid);
                cr.MoveTo(x, top);
                cr.LineTo(x, top + bottom);
                cr.Stroke();
                Text(cr, Short(max * t / (double)ticks), x, top + bottom + 13, 11, Muted, .5);
            }
            // Rows share the plot height evenly; the guard avoids dividing by zero with no labels.
            double rowH = bottom / Math.Max(1, labels.Count);
            for (int i = 0; i < labels.Count; i++)
            {
                double y = top + rowH * i;
                Text(cr, labels[i], left - 10, y + rowH / 2, 12, Muted, 1);
                // Zero or negative values keep their label but draw no bar.
                if (values[i] <= 0) continue;
                Color(cr, colors[i % colors.Length]);
                // The bar fills the middle 62% of its row, leaving 19% above and below.
                RoundRect(cr, left, y + rowH * .19, plotW * values[i] / max, rowH * .62, 6);
            }
        });
    }

    // ---------------------------------------------------------------- doughnut

    public static Widget Doughnut(IReadOnlyList<string> labels, IReadOnlyList<int> values)
    {
        string[] colors = ["#22c55e", "#4f6ff5", "#67d8f0", "#7b3fdb", "#f0b429"];
        var box = Box.New(Orientation.Vertical, 0);
        var total = values.Sum();
        // With nothing to show the widget is an empty box, which also avoids dividing by a zero
        // total below.
        if (total <= 0) return box;
        box.Append(Area(190, (cr, w, h) =>
        {
            // The hole is 62% of the outer radius, and the 4px inset keeps the ring inside the
            // area.
            double r = Math.Min(w, h) / 2 - 4, inner = r * .62;
            // Slices start at 12 o'clock and run clockwise.
            double cx = w / 2, cy = h / 2, a0 = -Math.PI / 2;
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] <= 0) continue;
                // For values [1, 3] the total is 4, so the first slice spans a quarter turn and
                // the second three quarters.
                double a1 = a0 + 2 * Math.PI * values[i] / total;
                cr.NewPath();
                cr.Arc(cx, cy, r, a0, a1);
                // Returning along the inner circle in reverse closes the shape as a ring segment
                // rather than a pie wedge.
                cr.ArcNegative(cx, cy, inner, a1, a0);
                cr.ClosePath();
                Color(cr, colors[i % colors.Length]);
                cr.Fill();
                a0 = a1;
            }
        }));
        // Every label gets an entry, including zero-valued ones, and uses the same colour index as
        // its slice.
        box.Append(Legend(labels.Select((l, i) => (colors[i % colors.Length], l))));
        return box;
    }
}
