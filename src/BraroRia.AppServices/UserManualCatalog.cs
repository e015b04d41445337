/*
 * Loads a user manual catalog from JSON and searches its topics, each with a title, section,
 * reasons, steps, expected result, trouble notes and a page number.
 */
using System.Text.Json;

namespace BraroRia.AppServices;

public sealed class UserManualCatalog
{
    public string Platform { get; set; } = "";
    public string Version { get; set; } = "";
    public string Language { get; set; } = "English";
    public string PdfVersion { get; set; } = "";
    public string Notice { get; set; } = "";
    public List<UserManualTopic> Topics { get; set; } = [];

    /// <summary>
    /// Property names match case-insensitively; a JSON null document throws instead of returning
    /// null.
    /// </summary>
    public static UserManualCatalog Read(Stream input) =>
        JsonSerializer.Deserialize<UserManualCatalog>(input, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
        throw new InvalidDataException("The included user manual catalog could not be read.");

    /// <summary>
    /// A blank query returns every topic; otherwise the trimmed query is matched case-insensitively
    /// against the fields and steps joined by spaces, so it can span fields: title "Add pool" with
    /// section "Pools" matches "pool pools".
    /// </summary>
    public IEnumerable<UserManualTopic> Search(string query) =>
        Topics.Where(t => string.IsNullOrWhiteSpace(query) || string.Join(" ", new[] { t.Title, t.Section, t.Why, t.Expected, t.Trouble }.Concat(t.Steps)).Contains(query.Trim(), StringComparison.OrdinalIgnoreCase));
}

public sealed class UserManualTopic
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Section { get; set; } = "";
    public string Why { get; set; } = "";
    public List<string> Steps { get; set; } = [];
    public string Expected { get; set; } = "";
    public string Trouble { get; set; } = "";
    public int Page { get; set; }
    /// <summary>
    /// A topic formatted as text shows its title.
    /// </summary>
    public override string ToString() => Title;
}
