/*
 * The App's window cannot run here (WPF), so its files are read: every Str_* key MainWindow uses
 * resolves in both string tables with the same placeholders, and every resource it names exists.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace AirTouch.Tests;

public class AppResourceTests
{
    /// <summary>
    /// This is the XAML language namespace, where the x:Key attribute lives.
    /// </summary>
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    /// <summary>
    /// All App files are read from 001_AirTouchApp/src below the repository root.
    /// </summary>
    private static readonly string AppSrc = Path.Combine(RepoRoot(), "001_AirTouchApp", "src");

    /// <summary>
    /// Walks up from the test binary's folder until one holds AirTouch.sln. If none does, Parent
    /// becomes null and the next FullName access throws.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "AirTouch.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>
    /// Maps each element carrying x:Key to its text. ToDictionary throws on a key repeated in one
    /// file, so a duplicate fails the test.
    /// </summary>
    private static Dictionary<string, string> Keys(string xaml) =>
        XDocument.Load(Path.Combine(AppSrc, xaml)).Descendants()
            .Where(e => e.Attribute(X + "Key") is not null)
            .ToDictionary(e => e.Attribute(X + "Key")!.Value, e => e.Value);

    [Theory]
    [InlineData("Localization/Strings.zh-CN.xaml")]
    [InlineData("Localization/Strings.en-US.xaml")]
    public void Every_string_key_the_window_uses_resolves_with_the_same_placeholders(string table)
    {
        // Collects every quoted "Str_…" literal in the code-behind, each name counted once.
        var used = Regex.Matches(File.ReadAllText(Path.Combine(AppSrc, "MainWindow.xaml.cs")), "\"(Str_\\w+)\"")
            .Select(m => m.Groups[1].Value).ToHashSet();
        var strings = Keys(table);
        var chinese = Keys("Localization/Strings.zh-CN.xaml");
        // The count of 71 pins the set, so adding or removing a key in the window forces this
        // number to change.
        Assert.Equal(71, used.Count);
        Assert.Empty(used.Except(strings.Keys));
        // The zh-CN table is the reference, so for the zh-CN case this comparison always matches
        // itself.
        foreach (var key in used)
            Assert.Equal(Placeholders(chinese[key]), Placeholders(strings[key]));
    }

    /// <summary>
    /// Collects format items such as {0} or {1:N0}, sorts them and joins them. For example, "{1} of
    /// {0}" gives "{0},{1}", so word order may differ between languages.
    /// </summary>
    private static string Placeholders(string s) =>
        string.Join(",", Regex.Matches(s, @"\{\d+[^}]*\}").Select(m => m.Value).Order());

    [Fact]
    public void Every_resource_the_window_names_is_defined_in_App_xaml()
    {
        var window = File.ReadAllText(Path.Combine(AppSrc, "MainWindow.xaml")) + File.ReadAllText(Path.Combine(AppSrc, "MainWindow.xaml.cs"));
        // Matches both "StaticResource Name" in XAML and FindResource("Name") in code.
        // "../src/App.xaml" resolves from AppSrc back to src/App.xaml.
        var named = Regex.Matches(window, @"(?:StaticResource |FindResource\("")(\w+)").Select(m => m.Groups[1].Value).ToHashSet();
        Assert.Empty(named.Except(Keys("../src/App.xaml").Keys));
        // Requiring one known name proves the regex matched something, so the empty Except above
        // cannot pass on an empty set.
        Assert.Contains("FluentDangerButton", named);
    }
}
