/*
 * Runs the sample resumes and hand-made bad JSON through JsonValidationHelper. It checks the error
 * list, each error's path and its suggestion text, and checks how ValidatorPanel shows those
 * errors. Input is put through NormalizeJson before ValidateSchema, except in the panel and
 * parse-failure tests, which pass raw text.
 */
using System.Windows.Forms;
using LanneVio.Modules.Validator;
using LanneVio.Validator;
using Xunit;

namespace LanneVio.Tests;

public class ValidationTests
{
    [Theory]
    [InlineData("sampleresume_en.json")]
    [InlineData("sampleresume_nb_NO.json")]
    public void Sample_resume_passes_the_schema(string fileName)
    {
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sampledata", fileName));

        var result = new JsonValidationHelper().ValidateSchema(JsonValidationHelper.NormalizeJson(json));

        Assert.True(result.IsValid, string.Join("; ", result.Errors.Select(e => e.Message + " at " + e.Path)));
    }

    [Fact]
    public void Bad_date_and_wrong_shape_are_reported_with_paths_and_suggestions()
    {
        // The JSON holds three faults: a slash-separated date, a phone given as a number, and
        // skills given as an object instead of an array.
        const string json = """{"basics":{"name":"Kari","phone":12345678},"work":[{"name":"Fjord AS","startDate":"2019/05"}],"skills":{"name":"C#"}}""";

        var result = new JsonValidationHelper().ValidateSchema(JsonValidationHelper.NormalizeJson(json));

        Assert.False(result.IsValid);
        var date = Assert.Single(result.Errors, e => e.Path == "/work/0/startDate");
        Assert.Contains("yyyy-MM-dd", date.Suggestion);
        Assert.Contains(result.Errors, e => e.Path == "/basics/phone" && e.Message.StartsWith("type") && e.Suggestion != null);
        Assert.Contains(result.Errors, e => e.Path == "/skills" && e.Message.Contains("array") && e.Suggestion != null);
        // The count of exactly three also shows that nothing else in this document is reported.
        Assert.Equal(3, result.Errors.Count);
        // The /skills error is a shape mismatch, so its suggestion must not use the
        // missing-required-field wording shown on the next line.
        Assert.DoesNotContain("obligatorisk", result.Errors.Single(e => e.Path == "/skills").Suggestion);
        Assert.Equal("Legg til obligatorisk felt 'email' under objektet /basics.",
            ValidationSuggestionBuilder.BuildSuggestion("required: Required properties [\"email\"] are not present", "/basics"));
    }

    [Fact]
    public void Validation_tab_lists_each_error_with_line_path_and_suggestion()
    {
        var result = new JsonValidationHelper().ValidateSchema("""{"work":[{"name":"Fjord AS","startDate":"2019/05"}]}""");
        using var panel = new ValidatorPanel();

        panel.ShowResult(result, path => path == "/work/0/startDate" ? 4 : null);

        var list = panel.Controls.OfType<ListView>().Single();
        var row = Assert.Single(list.Items.Cast<ListViewItem>());
        Assert.Equal(new[] { "4", "/work/0/startDate", result.Errors[0].Message, result.Errors[0].Suggestion },
            row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        // The first control in the suggestion table lists suggestions numbered from 1.
        Assert.Contains("Suggestion 1: " + result.Errors[0].Suggestion, panel.Controls.OfType<TableLayoutPanel>().Single().Controls[0].Text);
    }

    [Fact]
    public void Unparsable_json_gives_one_error_without_path()
    {
        var helper = new JsonValidationHelper();

        // A trailing comma and a missing closing brace make the text unparsable, so the error
        // cannot point at a path.
        var result = helper.ValidateSchema("{\"basics\": {\"name\": \"Kari\",}");

        var error = Assert.Single(result.Errors);
        Assert.False(result.IsValid);
        Assert.Null(error.Path);
        Assert.NotNull(error.Suggestion);
        Assert.False(helper.ValidateAndReportJson("{", out _));
    }
}
