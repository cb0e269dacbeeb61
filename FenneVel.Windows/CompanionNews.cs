/*
 * Turns an RSS-style feed into recent, de-duplicated plain-text items, and decides from a random
 * roll whether news is chosen.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FenneVel.Windows;

internal static class CompanionNews
{
    internal const double Probability = 0.03;

    /// <summary>
    /// True only for rolls in [0, 0.03); 0.05 or a negative roll gives false.
    /// </summary>
    internal static bool ShouldSelect(double roll) => roll >= 0 && roll < Probability;

    /// <summary>
    /// Keeps items dated less than two days before now, drops empty titles and repeats, and keeps
    /// at most 30.
    /// </summary>
    internal static Item[] ReadFeed(string xml, DateTimeOffset now)
        => XDocument.Parse(xml).Descendants("item")
        .Where(i => DateTimeOffset.TryParse((string?)i.Element("pubDate"),out DateTimeOffset pubDate) && pubDate <= now && now - pubDate < TimeSpan.FromDays(2))
        .Select(i => new Item(
            PlainText((string?)i.Element("title"),240),
            PlainText((string?)i.Element("description"),1600),
            DateTimeOffset.Parse((string?)i.Element("pubDate")!)))
        .Where(i => i.Title.Length > 0)
        .DistinctBy(i => i.Title)
        .Take(30)
        .ToArray();

    private static string PlainText(string? html,int limit)
    {
        // Removes script and style blocks with their contents before other tags, so their code
        // never leaks into the text.
        string text=Regex.Replace(html??"","<\\s*(script|style)\\b[^>]*>[\\s\\S]*?</\\s*\\1\\s*>"," ",RegexOptions.IgnoreCase);
        text=WebUtility.HtmlDecode(Regex.Replace(text,"<[^>]*>"," "));
        text=Regex.Replace(text,"\\s+"," ").Trim();
        return text.Length<=limit ? text : text[..limit];
    }

    internal sealed record Item(string Title,string Summary,DateTimeOffset Published)
    {
        internal string Context=>$"来源：IT之家\n发布时间：{Published.ToLocalTime():yyyy-MM-dd HH:mm}\n标题：{Title}\n新闻摘要：{Summary}";
    }
}
