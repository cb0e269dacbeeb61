/*
 * Loads administrative regions and countries from embedded JSON resources during type
 * initialization, then indexes the regions by code and by parent code. Callers find a region's
 * country from its code, walk parent links into a top-down chain, list children and build a
 * display name. District falls back to the default region when a code is unknown or not at its
 * country's leaf level. Static initializers run in textual order, so China and UnitedStates must
 * come before Countries, and All before ByCode and ByParent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text.Json;

namespace FenneVel.Windows;

sealed record CompanionCountry(string Code, string Name, string Root, int LeafLevel, string[] Captions);
static class CompanionRegions
{
    internal const string DefaultCode = "340104";
    static CompanionRegion[] Load() { var provinces = Read<CompanionRegion>("china-regions.json"); var states = Read<CompanionRegion>("us-regions.json"); var countries = Read<CompanionRegion>("world-regions.json"); return [.. provinces, .. states, .. countries]; }
    /// <summary>
    /// China stays first and is not sorted. US is appended before sorting by English name and then
    /// swapped for UnitedStates. Every other country gets leaf level 1 and two generic captions.
    /// </summary>
    static CompanionCountry[] LoadCountries() => [China, .. Read<WorldCountry>("world-countries.json").Append(new WorldCountry("US", UnitedStates.Name, "United States")).OrderBy(c => c.EnglishName, StringComparer.OrdinalIgnoreCase).Select(c => c.Code == "US" ? UnitedStates : new CompanionCountry(c.Code, c.Name + " " + c.EnglishName, c.Code, 1, ["一级行政区", "城市"]))];
    internal static readonly CompanionCountry China = new("CN", "中国 China", "0", 2, ["省 / 自治区 / 直辖市", "市 / 州", "县 / 区"]);
    internal static readonly CompanionCountry UnitedStates = new("US", "美国 United States", "US", 1, ["州", "县 (County)"]);
    /// <summary>
    /// Must follow China and UnitedStates, which LoadCountries reads; declared earlier, they would
    /// still be null here.
    /// </summary>
    internal static readonly CompanionCountry[] Countries = LoadCountries();
    static readonly Dictionary<string, CompanionCountry> ByCountry = Countries.ToDictionary(x => x.Code);
    internal static readonly IReadOnlyList<CompanionRegion> All = Load();
    /// <summary>
    /// ToDictionary throws if two regions share a code.
    /// </summary>
    static readonly Dictionary<string, CompanionRegion> ByCode = All.ToDictionary(x => x.Code);
    static readonly ILookup<string, CompanionRegion> ByParent = All.ToLookup(x => x.ParentCode);
    sealed record WorldCountry(string Code, string Name, string EnglishName);
    static T[] Read<T>(string file) { using var stream = typeof(CompanionRegions).Assembly.GetManifestResourceStream($"FenneVel.Windows.assets.regions.{file}") ?? throw new InvalidOperationException($"缺少地区数据：{file}"); return JsonSerializer.Deserialize<T[]>(stream) ?? throw new InvalidOperationException($"地区数据为空：{file}"); }
    /// <summary>
    /// A code that starts with a digit is Chinese. Otherwise its first two characters are looked up
    /// as a country code, which throws if that code is not present.
    /// </summary>
    internal static CompanionCountry Country(CompanionRegion region) => region.Code[0] is >= '0' and <= '9' ? China : ByCountry[region.Code[..2]];
    /// <summary>
    /// Only a known code whose level equals its country's LeafLevel is returned; a null, unknown or
    /// non-leaf code yields DefaultCode.
    /// </summary>
    internal static bool IsUs(CompanionRegion region) => Country(region) == UnitedStates; internal static CompanionRegion District(string code) => code != null && ByCode.TryGetValue(code, out var district) && district.Level == Country(district).LeafLevel ? district : ByCode[DefaultCode];
    internal static CompanionRegion Parent(CompanionRegion region) => ByCode[region.ParentCode];
    internal static CompanionRegion[] Children(string code) => ByParent[code].ToArray();
    /// <summary>
    /// Follows ParentCode until it is missing from ByCode, then reverses the list so the chain runs
    /// from the top level down to the leaf.
    /// </summary>
    internal static CompanionRegion[] Chain(CompanionRegion leaf) { var chain = new List<CompanionRegion> { leaf }; while (ByCode.TryGetValue(chain[^1].ParentCode, out var parent)) chain.Add(parent); chain.Reverse(); return chain.ToArray(); }
    /// <summary>
    /// Outside China the country name is prepended. Distinct removes repeated names, such as a
    /// region named like its parent.
    /// </summary>
    internal static string FullName(CompanionRegion district) { var names = Chain(district).Select(x => x.Name); if (Country(district) != China) names = names.Prepend(Country(district).Name); return string.Join(" · ", names.Distinct()); }
}
