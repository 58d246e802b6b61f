/*
 * Checks the Desktop part's XAML without WPF (which does not run here): MainWindow.xaml, the views in
 * NumerologyPro.Desktop/src/Views and the kit's shared views in stubs/FortuneKit.Wpf/Views are read
 * as XML, and every {Binding Path} is looked up, segment by segment, among the public properties of
 * the view model it binds to: ShellViewModel at the root (MainWindow's DataContext, inherited by the
 * pages), the property's type below a DataContext="{Binding X}", and the item type of an ItemsSource
 * inside that element (templates and columns). Bindings through ElementName, RelativeSource or
 * Source are skipped. A second test checks that MainWindow.ResolveView handles every AppScreen and
 * that each view it creates has its XAML.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NumerologyPro.Presentation.Navigation;
using NumerologyPro.Presentation.ViewModels;

namespace NumerologyPro.Tests;

public sealed class XamlBindingTests
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly string Root = FindRoot();

    public static IEnumerable<object[]> ViewPaths() => ViewFiles().Select(f => new object[] { Path.GetRelativePath(Root, f) });

    [Theory]
    [MemberData(nameof(ViewPaths))]
    public void Every_binding_path_is_a_public_member_of_its_view_model(string view)
    {
        var problems = new List<string>();
        var checkedCount = Walk(XDocument.Load(Path.Combine(Root, view)).Root!, typeof(ShellViewModel), problems);
        Assert.Empty(problems);
        Assert.True(checkedCount > 0, "no binding checked in " + view);
    }

    [Fact]
    public void MainWindow_resolves_every_screen_to_a_view_with_its_xaml()
    {
        var code = File.ReadAllText(Path.Combine(Root, "NumerologyPro.Desktop", "src", "MainWindow.xaml.cs"));
        Assert.All(Enum.GetNames<AppScreen>(), screen => Assert.Contains($"AppScreen.{screen} =>", code));
        var classes = ViewFiles().Select(f => XDocument.Load(f).Root!.Attribute(X + "Class")!.Value.Split('.')[^1]).ToHashSet();
        Assert.All(Regex.Matches(code, @"new (\w+View)\(\)"), m => Assert.Contains(m.Groups[1].Value, classes));
    }

    /// <summary>Checks the element's bindings against context and recurses; returns how many were checked.</summary>
    private static int Walk(XElement element, Type? context, List<string> problems)
    {
        var count = 0;
        var own = context;
        if (BindingPath(element.Attribute("DataContext")?.Value) is { } dataContext)
        {
            own = Resolve(context, dataContext, element, problems);
            count++;
        }

        Type? items = null;
        foreach (var attribute in element.Attributes().Where(a => a.Name != "DataContext"))
        {
            if (BindingPath(attribute.Value) is not { } path) continue;
            var type = Resolve(own, path, element, problems);
            count++;
            if (attribute.Name == "ItemsSource") items = ItemType(type);
        }

        // DisplayMemberPath / SelectedValuePath name members of the items.
        foreach (var name in new[] { "DisplayMemberPath", "SelectedValuePath" })
        {
            if (element.Attribute(name)?.Value is { } path && items is not null)
            {
                Resolve(items, path, element, problems);
                count++;
            }
        }

        foreach (var child in element.Elements())
        {
            count += Walk(child, element.Attribute("ItemsSource") is not null ? items : own, problems);
        }
        return count;
    }

    /// <summary>The path of a plain {Binding …}; null for other values and for bindings to another source.</summary>
    private static string? BindingPath(string? value)
    {
        if (value is null || !value.StartsWith("{Binding", StringComparison.Ordinal)) return null;
        if (value.Contains("RelativeSource") || value.Contains("ElementName") || value.Contains("Source=")) return null;
        var parts = value[8..^1].Split(',').Select(p => p.Trim()).ToList();
        var path = parts.FirstOrDefault(p => p.StartsWith("Path=", StringComparison.Ordinal))?[5..]
                   ?? (parts[0].Contains('=') ? "" : parts[0]);
        return path.Length == 0 ? null : path;
    }

    /// <summary>Follows the dotted path through public instance properties; null once the type is unknown.</summary>
    private static Type? Resolve(Type? type, string path, XElement element, List<string> problems)
    {
        foreach (var segment in path.Split('.'))
        {
            if (type is null) return null;
            var property = type.GetProperty(segment, BindingFlags.Public | BindingFlags.Instance);
            if (property is null)
            {
                problems.Add($"{element.Name.LocalName}: '{segment}' (in '{path}') is not a public property of {type.Name}");
                return null;
            }
            type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        }
        return type;
    }

    private static Type? ItemType(Type? type) =>
        type is null || type == typeof(string)
            ? null
            : new[] { type }.Concat(type.GetInterfaces())
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                ?.GetGenericArguments()[0];

    private static IEnumerable<string> ViewFiles() =>
        new[] { Path.Combine(Root, "NumerologyPro.Desktop", "src", "MainWindow.xaml") }
            .Concat(Directory.GetFiles(Path.Combine(Root, "NumerologyPro.Desktop", "src", "Views"), "*.xaml"))
            .Concat(Directory.GetFiles(Path.Combine(Root, "stubs", "FortuneKit.Wpf", "Views"), "*.xaml"))
            .OrderBy(f => f, StringComparer.Ordinal);

    private static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "NumerologyPro.sln"))) return dir.FullName;
        }
        throw new DirectoryNotFoundException("NumerologyPro.sln not found above " + AppContext.BaseDirectory);
    }
}
