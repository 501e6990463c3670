/*
 * Builds one self-contained HTML page in memory and writes it to a file in a single call.
 * Time-series groups become charts with x in seconds after the start time, and spectrum groups
 * become charts over frequency. Both go through AppendChart, which scales its finite points to the
 * pixel size, draws one SVG polyline per series and adds a colour-matched legend.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace OscillationDetection.ComLib;

/// <summary>
/// Writes HTML reports with charts drawn as inline SVG.
/// </summary>
public static class ChartPlotter
{
    /// <summary>
    /// Colours go by series position and wrap modulo six, so a seventh series reuses the first
    /// colour; a series' line and its legend item always share a colour.
    /// </summary>
    private static readonly string[] s_colors = ["#1f77b4", "#ff7f0e", "#2ca02c", "#d62728", "#9467bd", "#8c564b"];

    /// <summary>
    /// Writes a report: one chart of time series for each entry of <paramref name="timeSeries"/> (from
    /// <paramref name="startTime"/>, with <paramref name="eventTime"/> marked), then one chart for each
    /// entry of <paramref name="spectra"/>.
    /// </summary>
    public static void CreateReport(string fileName, string title, List<Tuple<string, List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>>> timeSeries,
        int width, int height, DateTime eventTime, DateTime startTime, List<Tuple<string, List<Tuple<IEnumerable<(double, double)>, string>>>> spectra)
    {
        StringBuilder html = new();
        html.Append($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1>");

        foreach ((string chartTitle, List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>> series) in timeSeries)
        {
            // Null points and points before startTime are dropped; x is seconds since startTime,
            // so a point 2.5 s after the start lands at x = 2.5.
            List<(string, (double, double)[])> lines = series.Select(item => (item.Item3, item.Item1
                .Where(point => point is not null && point.TimeStamp >= startTime)
                .Select(point => (point.TimeStamp.Subtract(startTime).TotalSeconds, item.Item2(point))).ToArray())).ToList();

            // The event time appears only as an offset in the title; nothing marks it inside the
            // chart.
            AppendChart(html, $"{chartTitle} (seconds from {startTime:yyyy-MM-dd HH:mm:ss}, event at {eventTime.Subtract(startTime).TotalSeconds:F1} s)", lines, width, height);
        }

        foreach ((string chartTitle, List<Tuple<IEnumerable<(double, double)>, string>> series) in spectra)
            AppendChart(html, $"{chartTitle} (Hz)", series.Select(item => (item.Item2, item.Item1.ToArray())).ToList(), width, height);

        html.Append("</body></html>");
        File.WriteAllText(fileName, html.ToString());
    }

    private static void AppendChart(StringBuilder html, string title, List<(string name, (double x, double y)[] points)> lines, int width, int height)
    {
        (double x, double y)[] all = lines.SelectMany(line => line.points).Where(point => double.IsFinite(point.y)).ToArray();
        // Bounds use only points with a finite y, and fall back to 0 to 1 when a chart has none.
        double minX = all.Length > 0 ? all.Min(p => p.x) : 0, maxX = all.Length > 0 ? all.Max(p => p.x) : 1;
        double minY = all.Length > 0 ? all.Min(p => p.y) : 0, maxY = all.Length > 0 ? all.Max(p => p.y) : 1;
        // Y is flipped because SVG y grows downward: with height 200 and y from 0 to 10, y = 2.5
        // gives 200 - 50 = 150. A flat range puts every point at x 0 or at mid-height.
        double X(double x) => maxX > minX ? (x - minX) / (maxX - minX) * width : 0;
        double Y(double y) => maxY > minY ? height - (y - minY) / (maxY - minY) * height : height / 2.0D;

        html.Append($"<h2>{WebUtility.HtmlEncode(title)}</h2><p>x {minX:G4} to {maxX:G4}, y {minY:G4} to {maxY:G4}</p>");
        html.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" style=\"border:1px solid #ccc\">");

        for (int i = 0; i < lines.Count; i++)
        {
            // Invariant culture keeps '.' as the decimal point in coordinates whatever the
            // machine's locale; points with a non-finite y are skipped, so the line joins straight
            // across gaps.
            string points = string.Join(" ", lines[i].points.Where(point => double.IsFinite(point.y)).Select(point => string.Create(CultureInfo.InvariantCulture, $"{X(point.x):F1},{Y(point.y):F1}")));
            html.Append($"<polyline fill=\"none\" stroke=\"{s_colors[i % s_colors.Length]}\" points=\"{points}\"><title>{WebUtility.HtmlEncode(lines[i].name)}</title></polyline>");
        }

        html.Append("</svg><ul>");

        for (int i = 0; i < lines.Count; i++)
            html.Append($"<li style=\"color:{s_colors[i % s_colors.Length]}\">{WebUtility.HtmlEncode(lines[i].name)}</li>");

        html.Append("</ul>");
    }
}
