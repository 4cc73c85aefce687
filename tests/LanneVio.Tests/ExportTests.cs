/*
 * Covers the resume export path in three ways. It checks the candidate record built by the export
 * handler, and the error raised when a mapping field's expression fails. It also checks the
 * SimpleExprEngine expression forms one at a time. MappingTransformer runs each field rule of a
 * MappingSpec through the engine over a parsed resume node. The sample has two profiles, so
 * lookups must select by network, and one work entry without an end date.
 */
using System.Text.Json.Nodes;
using LanneVio.Abstractions;
using LanneVio.Exporter;
using LanneVio.Shared;
using Xunit;

namespace LanneVio.Tests;

public class ExportTests
{
    private const string Resume = """
        {
          "basics": {
            "name": "Kari Nordmann",
            "label": "Developer",
            "email": "kari@example.com",
            "phone": "+47 123 45 678",
            "summary": "Builds things.",
            "location": { "city": "Oslo", "countryCode": "NO" },
            "profiles": [
              { "network": "GitHub", "url": "https://github.com/kari" },
              { "network": "LinkedIn", "url": "https://linkedin.com/in/kari" }
            ]
          },
          "work": [
            { "name": "Acme AS", "position": "Engineer", "startDate": "2020-03-01", "summary": "Made tools.", "highlights": ["A", "B"] }
          ],
          "education": [
            { "institution": "NTNU", "area": "Informatics", "studyType": "Master", "startDate": "2014-08", "endDate": "2019" }
          ]
        }
        """;

    [Fact]
    public async Task TeamTailor_export_carries_name_contact_work_and_education()
    {
        var output = await new TeamTailorExportHandler().ExportAsync(Resume);

        var data = JsonNode.Parse(output!)!["data"]!;
        var a = data["attributes"]!;
        Assert.Equal("candidates", (string?)data["type"]);
        // First and last name come from splitting the single name field at its space.
        Assert.Equal("Kari", (string?)a["first-name"]);
        Assert.Equal("Nordmann", (string?)a["last-name"]);
        Assert.Equal("kari@example.com", (string?)a["email"]);
        Assert.Equal("+47 123 45 678", (string?)a["phone"]);
        // The URL is found by the profile's network, since the matching profile is the second one.
        Assert.Equal("https://linkedin.com/in/kari", (string?)a["linkedin-url"]);
        Assert.Equal("Builds things.", (string?)a["pitch"]);
        var job = a["experiences"]![0]!;
        Assert.Equal("Acme AS", (string?)job["company"]);
        Assert.Equal("Engineer", (string?)job["title"]);
        Assert.Equal("2020-03-01", (string?)job["start-date"]);
        // The work entry has no endDate, so the exported end-date must be missing or null, not an
        // empty string.
        Assert.Null(job["end-date"]);
        var school = a["educations"]![0]!;
        Assert.Equal("NTNU", (string?)school["school"]);
        Assert.Equal("Master", (string?)school["degree"]);
        Assert.Equal("Informatics", (string?)school["field-of-study"]);
        // A year-only end date passes through as written, without being expanded to a full date.
        Assert.Equal("2019", (string?)school["end-date"]);
    }

    [Fact]
    public async Task A_field_whose_expression_fails_is_reported_with_its_target()
    {
        var spec = new MappingSpec
        {
            MappingId = "broken",
            Fields = [new FieldRule { Target = "person.firstName", Expr = "split($.basics.name, ' ', first)" }]
        };

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new MappingTransformer(new SimpleExprEngine()).TransformAsync(JsonNode.Parse(Resume)!, spec));

        Assert.Contains("person.firstName", ex.Message);
        Assert.Contains("broken", ex.Message);
    }

    [Theory]
    [InlineData("split($.basics.name, ' ', 0)", "Kari")]
    [InlineData("split($.basics.name, ' ', -1)", "Nordmann")]
    [InlineData("firstWhere($.basics.profiles[*], network ~= 'linkedin').url", "https://linkedin.com/in/kari")]
    [InlineData("join($.work.0.highlights[*], '; ')", "A; B")]
    [InlineData("coalesce($.basics.missing, $.basics.label)", "Developer")]
    [InlineData("'candidates'", "candidates")]
    [InlineData("$.basics.location.city", "Oslo")]
    [InlineData("$.basics.profiles[1].network", "LinkedIn")]
    public void SimpleExprEngine_evaluates_the_expressions_the_mappings_use(string expr, string expected)
    {
        Assert.Equal(expected, (string?)new SimpleExprEngine().Eval(expr, JsonNode.Parse(Resume)!));
    }
}
