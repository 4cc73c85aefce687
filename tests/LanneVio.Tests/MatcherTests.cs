/*
 * Checks the job-posting parser, the TF-IDF matcher and the recommendation builder on one fixed
 * Norwegian posting and a small JSON CV, and then the match panel's messages when the licence, the
 * CV or the job text is missing. Headings are recognized by the section config copied beside the
 * tests, so the parse results depend on that file's contents. The panel test wires a
 * CognitivePanel to a fresh menu strip and tab page and clicks the first entry of its first menu
 * to start a match.
 */
using LanneVio.Abstractions;
using LanneVio.Modules.Cognitive;
using LanneVio.Modules.Matcher.Core;
using LanneVio.SharedResources;
using System.Windows.Forms;
using Xunit;

namespace LanneVio.Tests;

[Collection("WinForms")]
public class MatcherTests
{
    /// <summary>
    /// The opening line comes before any heading, and the parse test expects Tittel to stay null
    /// for it; each later heading is followed by its items.
    /// </summary>
    private const string Posting =
        "Utvikler til plattformteamet\n" +
        "Ansvarsområder:\n" +
        "- Drift av Azure-plattformen\n" +
        "Arbeidsoppgaver\n" +
        "- Utvikle tjenester i C# og .NET\n" +
        "- Skrive tester for API-ene\n" +
        "Kvalifikasjoner\n" +
        "• Sertifisert i Kubernetes\n" +
        "Vi tilbyr\n" +
        "Fleksibel arbeidstid\n";

    /// <summary>
    /// Matching text is spread over the summary, a skill group and two work highlights, so the
    /// links can point into different parts of the CV.
    /// </summary>
    private const string Cv =
        "{\"basics\":{\"summary\":\"Utvikler med lang erfaring i C# og .NET.\"}," +
        "\"skills\":[{\"name\":\"Sky\",\"keywords\":[\"Azure\",\"Terraform\"]}]," +
        "\"work\":[{\"name\":\"Acme\",\"highlights\":[\"Bygde tjenester i C# for API-ene\",\"Ledet drift av Azure-plattformen\"]}]}";

    /// <summary>
    /// Grants only the cognitive module, and only when constructed with true; every other module
    /// check answers false.
    /// </summary>
    private sealed class TestLicense(bool cognitive) : ILicenseContext
    {
        public bool IsTrial => false;
        public string LicenseTypeName => "Test";
        public string LicenseTypeDisplay => "Test";
        public bool IsModuleIncluded(string moduleName) => cognitive && moduleName == nameof(EnumAppModules.CognitiveAssistant);
        public string LicenseDetailsText() => string.Empty;
    }

    /// <summary>
    /// Loads job_sections.json from the test output folder, so both parse-based tests use the same
    /// heading config.
    /// </summary>
    private static JobParseConfig ShippedConfig()
        => JobParseConfigLoader.Load(Path.Combine(AppContext.BaseDirectory, "job_sections.json"));

    [Fact]
    public void A_posting_with_Norwegian_headings_parses_into_its_sections()
    {
        // The posting is given CRLF line breaks, yet the expected task text joins its two lines
        // with a bare LF, so the parser is expected to normalize line endings.
        var posting = JobParser.Parse(Posting.Replace("\n", "\r\n"), ShippedConfig());

        Assert.Equal("- Drift av Azure-plattformen", posting.Ansvarsomrader);
        Assert.Equal("- Utvikle tjenester i C# og .NET\n- Skrive tester for API-ene", posting.Hovedoppgaver);
        Assert.Equal("• Sertifisert i Kubernetes", posting.Kvalifikasjoner);
        Assert.Equal("Fleksibel arbeidstid", posting.ViTilbyr);
        Assert.Null(posting.Tittel);
    }

    [Fact]
    public void A_cv_and_a_job_description_give_section_scores_links_by_shared_terms_and_recommendations()
    {
        var resume = ResumeModel.FromJson(Cv);
        var posting = JobParser.Parse(Posting, ShippedConfig());
        // The cast throws if the shared Services.Matcher is not a TfidfResumeMatcher.
        var matcher = (TfidfResumeMatcher)Services.Matcher;

        var summary = matcher.Match(resume, posting);
        var links = matcher.Link(resume, posting, 3);
        var recommendations = MatchRecommendationBuilder.Build(summary, links, 3);

        // One link per requirement line, in posting order, from the responsibilities through the
        // tasks to the qualifications; the offer section gives none.
        Assert.Equal(new[] { "Drift av Azure-plattformen", "Utvikle tjenester i C# og .NET", "Skrive tester for API-ene", "Sertifisert i Kubernetes" },
            links.Select(link => link.Requirement));
        var azure = links[0].Hits[0];
        // The first requirement's top hit is the second work highlight, and it overlaps the
        // requirement on three lowercased tokens.
        Assert.Equal(("work[0].highlights[1]", "Work"), (azure.Path, azure.Source));
        Assert.Equal(new[] { "drift", "azure", "plattformen" }, azure.OverlapTokens);
        Assert.Contains("Acme", azure.ParentJson);
        // Sorted before comparing, because the order of these two hits is not what is checked
        // here.
        Assert.Equal(new[] { "basics.summary", "work[0].highlights[0]" }, links[1].Hits.Select(hit => hit.Path).OrderBy(path => path));
        Assert.Empty(links[3].Hits);
        // Every hit score must be positive and no higher than 1.
        Assert.All(links.SelectMany(link => link.Hits), hit => Assert.InRange(hit.Score, 0.0001, 1.0));

        // The qualification has no hit anywhere in the CV, so its section scores 0.
        Assert.Equal(0, summary.Kvalifikasjoner.Score);
        Assert.True(summary.Ansvarsomrader.Score > summary.Hovedoppgaver.Score && summary.Hovedoppgaver.Score > 0);
        // The overall score is the mean of each requirement's best hit score, with 0 for a
        // requirement without hits; best scores of 0.6, 0.4, 0.2 and 0 average to 0.3. It is
        // compared to six decimal places.
        Assert.Equal(links.Average(link => link.Hits.Select(hit => hit.Score).DefaultIfEmpty(0).Max()), summary.OverallScore, 6);
        Assert.Equal(
            new[] { MatchRecommendationKind.StrengthenSection, MatchRecommendationKind.ReviewRequirement, MatchRecommendationKind.PromoteEvidence },
            recommendations.Select(recommendation => recommendation.Kind).ToArray());
        // The review recommendation points at the qualification that found no hit.
        Assert.Equal(("Kvalifikasjoner", "Sertifisert i Kubernetes"), (recommendations[1].Section, recommendations[1].Requirement));
    }

    /// <summary>
    /// Each row takes away one thing the match needs: the licence, the CV or a non-blank job text;
    /// the expected key is the resource text the panel shows instead of running.
    /// </summary>
    [Theory]
    [InlineData(false, Cv, Posting, "MatchPanel_ModuleDisabled")]
    [InlineData(true, "", Posting, "MatchPanel_NoResumeLoaded")]
    [InlineData(true, Cv, " ", "MatchPanel_NoJobDescription")]
    public void The_match_says_what_is_missing_before_it_runs(bool licensed, string cv, string jobDescription, string expectedKey)
    {
        using var panel = new CognitivePanel(new TestLicense(licensed));
        using var menuStrip = new MenuStrip();
        using var tabs = new TabControl();
        var page = new TabPage();
        tabs.TabPages.Add(page);
        // AttachMenu adds the panel's menu to the strip, and its first entry is clicked below as
        // the run command.
        panel.AttachMenu(menuStrip, tabs, page);
        panel.SetResumeJson(cv);
        panel.SetJobDescription(jobDescription);

        var run = ((ToolStripMenuItem)menuStrip.Items[0]).DropDownItems[0];
        run.PerformClick();

        // Single requires exactly one label among all nested controls once the match refuses to
        // run.
        var label = Descendants(panel).OfType<Label>().Single();
        Assert.Equal(Resource1.ResourceManager.GetString(expectedKey), label.Text);
    }

    /// <summary>
    /// Depth first, with each control listed before its own children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control)
        => control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
