using System.Diagnostics;
using System.Globalization;

namespace FenneVel.Windows;

/// <summary>
/// Reads the text of a window (or of the whole screen when the window cannot be captured) with
/// Tesseract (Chinese and English). Width and Height are those of the image that was read.
/// </summary>
internal sealed record CompanionOcrText(string Text, string[] Lines, int Width, int Height);

internal static class CompanionOcr
{
    private const int Maximum = 2048;

    internal static Task<CompanionCaptureResult<CompanionOcrText>> ReadAsync(nint window, CancellationToken token) =>
        CompanionCaptureFallback.ReadAsync(() => ReadImageAsync(window, false, token), () => ReadImageAsync(window, true, token), token);

    private static async Task<CompanionOcrText> ReadImageAsync(nint window, bool fullScreen, CancellationToken token)
    {
        var image = await LinuxCapture.CaptureAsync(window, Maximum, fullScreen, token).ConfigureAwait(false);
        string file = Path.Combine(Path.GetTempPath(), "fennevel-ocr-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            image.SavePng(file);
            ProcessStartInfo info = new("tesseract") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { file, "stdout", "-l", "chi_sim+eng", "tsv" }) info.ArgumentList.Add(argument);
            using var process = LinuxProcesses.Start(info);
            using var registration = token.Register(() =>
            {
                try { process.Kill(true); }
                catch { }
            });
            Task<string> errors = process.StandardError.ReadToEndAsync(token);
            string tsv = await process.StandardOutput.ReadToEndAsync(token).ConfigureAwait(false);
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            if (process.ExitCode != 0) throw new IOException("文字识别失败：" + (await errors.ConfigureAwait(false)).Trim());
            string[] lines = Lines(ParseTsv(tsv));
            return new(string.Join('\n', lines), lines, image.Width, image.Height);
        }
        finally { File.Delete(file); }
    }

    /// <summary>
    /// Word rows (level 5) of Tesseract's TSV output with a confidence and non-blank text. Columns:
    /// level page block paragraph line word left top width height confidence text.
    /// </summary>
    internal static List<CompanionOcrWord> ParseTsv(string tsv)
    {
        var words = new List<CompanionOcrWord>();
        foreach (string row in tsv.Split('\n'))
        {
            string[] cells = row.TrimEnd('\r').Split('\t');
            if (cells.Length < 12 || cells[0] != "5" || !double.TryParse(cells[10], NumberStyles.Float, CultureInfo.InvariantCulture, out double confidence) || confidence < 0) continue;
            string text = cells[11].Trim();
            if (text.Length == 0) continue;
            double[] box = new double[4];
            if (!Enumerable.Range(0, 4).All(i => double.TryParse(cells[6 + i], NumberStyles.Float, CultureInfo.InvariantCulture, out box[i]))) continue;
            words.Add(new(text, box[0], box[1], box[2], box[3]));
        }
        return words;
    }

    /// <summary>
    /// Groups words into lines by where they sit, not by Tesseract's own numbering: a word joins a
    /// line when its vertical centre lies within half a word height of the line's; each line is
    /// read left to right and split where a gap wider than twice the height separates columns.
    /// Words further apart than a quarter of the height get a space between them. Lines come top
    /// to bottom, then left to right.
    /// </summary>
    internal static string[] Lines(IEnumerable<CompanionOcrWord> words)
    {
        var rows = new List<List<CompanionOcrWord>>();
        foreach (var word in words.OrderBy(w => w.CenterY).ThenBy(w => w.X))
        {
            var row = rows.LastOrDefault();
            if (row is not null && Math.Abs(word.CenterY - row.Average(w => w.CenterY)) <= Math.Max(word.Height, row.Max(w => w.Height)) / 2) row.Add(word);
            else rows.Add([word]);
        }
        var lines = new List<(double Y, double X, string Text)>();
        foreach (var row in rows)
        {
            double height = row.Max(w => w.Height), y = row.Average(w => w.CenterY);
            var text = new System.Text.StringBuilder();
            CompanionOcrWord? previous = null, first = null;
            foreach (var word in row.OrderBy(w => w.X))
            {
                double gap = previous is null ? 0 : word.X - previous.Right;
                if (previous is not null && gap > height * 2)
                {
                    lines.Add((y, first!.X, text.ToString()));
                    text.Clear(); previous = null;
                }
                if (previous is null) first = word;
                else if (gap > height / 4) text.Append(' ');
                text.Append(word.Text);
                previous = word;
            }
            lines.Add((y, first!.X, text.ToString()));
        }
        return lines.OrderBy(l => l.Y).ThenBy(l => l.X).Select(l => l.Text).ToArray();
    }
}
