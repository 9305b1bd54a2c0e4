/*
 * Draws the activity charts with Cairo inside GTK DrawingAreas: monthly sales bars with a lead
 * line, a horizontal funnel, and a doughnut. Each public method returns a widget whose draw
 * callback recomputes the layout from the current width and height on every redraw. Nice rounds
 * axis maxima, Text places Pango labels, and RoundRect fills the bars. Colors are hex strings
 * parsed on each use; the muted, grid and cyan tones follow the Adwaita dark setting as read when
 * drawing. Legends are separate swatch widgets placed under the chart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using GLib;
using Gtk;
using Cairo;
using Pango;
using PangoCairo;
using Context = Cairo.Context;

namespace Telronex.Linux.Views;

/// <summary>Cairo-drawn charts for the activity tabs: flat bars and lines over a 1px grid,
/// small gray axis labels.</summary>
internal static class ActivityACharts
{
    /// <summary>
    /// Expects six hex digits after an optional '#'; "#ff0000" gives (1, 0, 0). Any alpha digits
    /// are ignored.
    /// </summary>
    private static (double R, double G, double B) Rgb(string hex)
    {
        var h = hex.TrimStart('#');
        return (Convert.ToInt32(h[..2], 16) / 255.0, Convert.ToInt32(h[2..4], 16) / 255.0,
            Convert.ToInt32(h[4..6], 16) / 255.0);
    }

    private static void Color(Context cr, string hex, double a = 1)
    {
        var (r, g, b) = Rgb(hex);
        cr.SetSourceRgba(r, g, b, a);
    }

    /// <summary>The palette follows the light or dark application style.</summary>
    private static bool Light => !Adw.StyleManager.GetDefault().GetDark();
    /// <summary>
    /// These are evaluated on each draw, so a redraw after a light/dark switch picks up the new
    /// tones.
    /// </summary>
    private static string Muted => Light ? "#5c6389" : "#b0b0b0";
    private static string Grid => Light ? "#e3e0fa" : "#333333";
    private static string Cyan => Light ? "#0c6a86" : "#00d4e8";

    /// <summary>
    /// align is the fraction of the text width placed left of x: 0 left-aligns, 0.5 centers, 1
    /// right-aligns. y is the text's vertical center.
    /// </summary>
    private static void Text(Context cr, string s, double x, double y, double size, string color, double align = 0)
    {
        var layout = PangoCairo.Functions.CreateLayout(cr);
        // Invariant formatting keeps a '.' decimal separator in the font string, so 11 gives "Sans
        // 11px" and 10.5 gives "Sans 10.5px".
        var font = FontDescription.FromString($"Sans {size.ToString("0.#", CultureInfo.InvariantCulture)}px");
        layout.SetFontDescription(font);
        layout.SetText(s, -1);
        layout.GetPixelSize(out int w, out int h);
        Color(cr, color);
        cr.MoveTo(x - w * align, y - h / 2.0);
        PangoCairo.Functions.ShowLayout(cr, layout);
    }

    /// <summary>1-2-5 step, "nice" chart maximum.</summary>
    private static double Nice(double max)
    {
        if (max <= 0) return 1;
        // f is the power of ten at or below max. For max 37, f is 10 and the first candidate not
        // below 37 is 50; for max 3 it is 5; for max 100 it is 100.
        double f = Math.Pow(10, Math.Floor(Math.Log10(max)));
        foreach (double m in new[] { 1.0, 2.0, 2.5, 5.0, 10.0 })
            if (m * f >= max) return m * f;
        return 10 * f;
    }

    /// <summary>
    /// Uses thousands separators and up to two decimals: 1234.5 becomes "1,234.5".
    /// </summary>
    private static string Short(double v) =>
        v.ToString("#,0.##", CultureInfo.InvariantCulture);

    /// <summary>Filled rectangle with corners rounded by r.</summary>
    private static void RoundRect(Context cr, double x, double y, double w, double h, double r)
    {
        // The radius is capped at half the shorter side, so a 4px-high bar gets 2px corners and
        // the arcs do not cross.
        r = Math.Min(r, Math.Min(w, h) / 2);
        cr.NewPath();
        cr.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
        cr.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
        cr.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
        cr.Arc(x + r, y + r, r, Math.PI, 3 * Math.PI / 2);
        cr.ClosePath();
        cr.Fill();
    }

    private static DrawingArea Area(int height, Action<Context, double, double> draw)
    {
        var d = DrawingArea.New();
        d.SetContentHeight(height);
        d.Hexpand = true;
        d.SetDrawFunc((_, cr, w, h) => draw(cr, w, h));
        return d;
    }

    /// <summary>Legend row: 36x11 color swatch + name, 14px between items.</summary>
    private static Widget Legend(IEnumerable<(string Color, string Name)> items)
    {
        var row = Box.New(Orientation.Horizontal, 14);
        row.Halign = Align.Center;
        row.MarginTop = 8;
        foreach (var (color, name) in items)
        {
            var item = Box.New(Orientation.Horizontal, 6);
            var swatch = DrawingArea.New();
            swatch.SetContentWidth(36);
            swatch.SetContentHeight(11);
            // Each swatch's closure gets its own copy of the color.
            var hex = color;
            swatch.SetDrawFunc((_, cr, w, h) => { Color(cr, hex); cr.Rectangle(0, 0, w, h); cr.Fill(); });
            swatch.Valign = Align.Center;
            item.Append(swatch);
            item.Append(Ui.Label(name, "ory-aa-muted-s"));
            row.Append(item);
        }
        return row;
    }

    /// <summary>Sales & leads per month: bars on the left axis (money), lead line on the right
    /// (count), horizontal grid, month labels below (or a single leads line when there are no
    /// sales data yet).</summary>
    public static Widget SalesByMonth(IReadOnlyList<string> months, IReadOnlyList<double> amounts,
        IReadOnlyList<int> leads, string salesLabel, string leadsLabel)
    {
        // Read once when the chart is built, unlike the palette properties, so the bar color stays
        // as it was at construction.
        string acc = Light ? "#5B57E0" : "#8B88FF";
        // With no positive amount, the chart draws no bars, labels the left axis with lead counts,
        // and narrows the right padding.
        bool noSales = !amounts.Any(a => a > 0);
        var box = Box.New(Orientation.Vertical, 0);
        box.Append(Area(200, (cr, w, h) =>
        {
            const double left = 44;
            // The plot starts 8px from the top and leaves 24px below for month labels; at h = 200
            // the plot height is 168.
            double rightPad = noSales ? 8 : 34, bottomPad = 24, ch = h - 8 - bottomPad;
            double cw = w - left - rightPad;
            // At least one slot, so step never divides by zero.
            int n = Math.Max(1, months.Count);
            double maxM = Nice(amounts.DefaultIfEmpty(0).Max());
            // The leads maximum is at least 1, keeping the scale nonzero; Nice(1) is 1.
            double maxL = Nice(Math.Max(1, leads.DefaultIfEmpty(0).Max()));

            // horizontal grid lines with the axis values
            cr.LineWidth = 1;
            for (int i = 0; i <= 4; i++)
            {
                // i = 0 is the bottom line and i = 4 the top. Adding 0.5 to a rounded y centers
                // each 1px line on a pixel row so it renders crisp.
                double gy = 8 + ch - ch * i / 4.0;
                double px = Math.Round(gy) + 0.5;
                Color(cr, Grid);
                cr.MoveTo(left, px);
                cr.LineTo(left + cw, px);
                cr.Stroke();
                Text(cr, noSales ? Short(maxL * i / 4.0) : Short(maxM * i / 4.0), left - 6, px, 11, Muted, 1);
                if (!noSales) Text(cr, Short(maxL * i / 4.0), left + cw + 6, px, 11, Muted, 0);
            }
            // Slot width per month: at w = 400 with sales, cw = 400 - 44 - 34 = 322, so 12 months
            // give about 26.8px each.
            double step = cw / n;
            for (int i = 0; i < months.Count; i++)
            {
                double xc = left + step * i;
                // amounts and leads are indexed by month position and must have at least
                // months.Count entries.
                if (!noSales && amounts[i] > 0)
                {
                    double bh = ch * amounts[i] / maxM;
                    Color(cr, acc);
                    // Each bar spans the middle 60% of its slot, with 20% clear on each side.
                    RoundRect(cr, xc + step * 0.2, 8 + ch - bh, step * 0.6, bh, 6);
                }
                Text(cr, months[i], xc + step / 2.0, 8 + ch + 13, 11, Muted, 0.5);
            }
            // leads line with r=3.5 dots
            Color(cr, Cyan);
            cr.LineWidth = 2.4;
            for (int i = 0; i < months.Count; i++)
            {
                double px = left + step * i + step / 2.0;
                double py = 8 + ch - ch * leads[i] / maxL;
                // The path starts at the first month and joins each later point into one stroked
                // line.
                if (i == 0) cr.MoveTo(px, py); else cr.LineTo(px, py);
            }
            cr.Stroke();
            // Dots are filled after the line is stroked so they sit on top, still in cyan.
            for (int i = 0; i < months.Count; i++)
            {
                cr.Arc(left + step * i + step / 2.0, 8 + ch - ch * leads[i] / maxL, 3.5, 0, 2 * Math.PI);
                cr.Fill();
            }
        }));
        box.Append(noSales
            ? Legend(new[] { (Cyan, leadsLabel) })
            : Legend(new[] { (acc, salesLabel), (Cyan, leadsLabel) }));
        return box;
    }

    /// <summary>Funnel: horizontal bars, 92px left gutter labels, at most six vertical
    /// gridlines.</summary>
    public static Widget Funnel(IReadOnlyList<string> labels, IReadOnlyList<int> values)
    {
        var colors = new[] { "#67d8f0", "#4f6ff5", "#7b3fdb", "#22c55e", "#f0b429" };
        return Area(220, (cr, w, h) =>
        {
            const double left = 92, right = 10, hb = 6, he = 24;
            double ch = h - hb - he;
            double cw = w - left - right;
            double maxV = Nice(Math.Max(1, values.DefaultIfEmpty(0).Max()));
            // At most six intervals, and no more than maxV: a maximum of 3 rounds to 5 and gets
            // five unit steps, while 37 rounds to 50 and gets six steps labelled in 8.33
            // increments.
            int steps = (int)Math.Min(maxV, 6);
            cr.LineWidth = 1;
            for (int i = 0; i <= steps; i++)
            {
                double gx = Math.Round(left + cw * i / steps) + 0.5;
                Color(cr, Grid);
                cr.MoveTo(gx, hb);
                cr.LineTo(gx, hb + ch);
                cr.Stroke();
                Text(cr, Short(maxV * i / steps), gx, hb + ch + 13, 11, Muted, 0.5);
            }
            // Each label gets an equal band of the plot height; the bar fills 62% of it, starting
            // 19% down.
            double bw = ch / Math.Max(1, labels.Count);
            for (int i = 0; i < labels.Count; i++)
            {
                double yc = hb + bw * i;
                // Labels are right-aligned at x = 82, 10px before the plot begins.
                Text(cr, labels[i], 82, yc + bw / 2, 12, Muted, 1);
                // values is indexed by label position; a zero or negative value draws a label with
                // no bar.
                if (values[i] > 0)
                {
                    // Colors repeat from the start after five rows.
                    Color(cr, colors[i % colors.Length]);
                    RoundRect(cr, left, yc + bw * 0.19, cw * values[i] / maxV, bw * 0.62, 6);
                }
            }
        });
    }

    /// <summary>Doughnut with a 0.62 hole and a legend, empty when all values are zero.</summary>
    public static Widget Doughnut(IReadOnlyList<string> labels, IReadOnlyList<int> values)
    {
        var colors = new[] { "#22c55e", "#4f6ff5", "#67d8f0", "#7b3fdb", "#f0b429" };
        var box = Box.New(Orientation.Vertical, 0);
        int total = values.Sum();
        // A total of zero or less returns an empty box, with neither a ring nor a legend.
        if (total <= 0) return box;
        box.Append(Area(190, (cr, w, h) =>
        {
            // The ring fits the smaller dimension with a 4px margin, and the hole is 62% of the
            // outer radius.
            double r = Math.Min(w, h) / 2.0 - 4, ir = r * 0.62;
            double cx = w / 2.0, cy = h / 2.0;
            // Segments start at twelve o'clock and run clockwise.
            double ang = -Math.PI / 2;
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] <= 0) continue;
                // Each sweep is proportional to the value's share: values [3, 1] give 270° then
                // 90°.
                double sweep = 2 * Math.PI * values[i] / total;
                cr.NewPath();
                cr.Arc(cx, cy, r, ang, ang + sweep);
                // Returning along the inner radius in the opposite direction closes each ring
                // segment.
                cr.ArcNegative(cx, cy, ir, ang + sweep, ang);
                cr.ClosePath();
                Color(cr, colors[i % colors.Length]);
                cr.Fill();
                ang += sweep;
            }
        }));
        // The legend lists every label, including zero-value ones, with the same index-based color
        // as its segment.
        box.Append(Legend(labels.Select((l, i) => (colors[i % colors.Length], l))));
        return box;
    }
}
