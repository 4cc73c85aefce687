/*
 * Exercises the customizer panel, which holds a resume as a left tree and builds a tailored
 * selection in a right tree. Each case creates a panel with NewPanel and loads the sample JSON
 * into the left tree. It then moves nodes with AddToRightTree or RunAiExtractionAsync and inspects
 * the right tree through Section. In the AI cases, FakeAssistant computes its reply from the
 * catalog JSON the panel sends. FakePromptService hands the job ad text back as the selection
 * instruction, and WindowTestSupport closes any message boxes so a run never blocks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using LanneVio.Abstractions;
using LanneVio.Modules.Customizer;
using LanneVio.SharedResources;
using Xunit;

namespace LanneVio.Tests;

public class CustomizerTests
{
    /// <summary>
    /// The second work entry is the only one whose text mentions Kotlin and also has the newest
    /// start date. That makes it both the expected first pick and the first item in date order. The
    /// skills entry also carries Kotlin.
    /// </summary>
    private const string Resume = """
        {
          "basics": {
            "name": "Kari Nordmann",
            "email": "kari@example.com",
            "location": { "city": "Oslo", "countryCode": "NO" },
            "profiles": [ { "network": "GitHub", "username": "kari" } ]
          },
          "work": [
            { "name": "Acme", "position": "Engineer", "startDate": "2018-01-01", "highlights": ["Built: tools", "Led team"] },
            { "name": "Kotlin Works", "position": "Kotlin developer", "startDate": "2021-05-01" },
            { "name": "Old Co", "position": "Intern", "startDate": "2015-03-01" }
          ],
          "education": [ { "institution": "NTNU", "area": "Informatics", "courses": ["Algorithms"] } ],
          "skills": [ { "name": "Kotlin", "keywords": ["Android", "Kotlin"] } ],
          "projects": [ { "name": "Tool", "entity": "Acme" } ]
        }
        """;

    [Fact]
    public void A_resume_in_the_left_tree_comes_back_out_as_the_same_json()
    {
        using var panel = NewPanel();
        panel.PopulateLeftFromJson(Resume);

        var json = TreeViewHelper.ConvertTreeViewToJson(panel.LeftTree);

        // DeepEquals compares parsed trees, so whitespace in the converted text does not matter;
        // the produced JSON doubles as the failure message.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(Resume), JsonNode.Parse(json)), json);
    }

    [Fact]
    public void Adding_dated_work_items_places_them_under_their_section_newest_first()
    {
        using var panel = NewPanel();
        panel.PopulateLeftFromJson(Resume);
        var work = Section(panel.LeftTree, "work");

        // Items are added in source order, with start years 2018, 2021 and 2015. The expected
        // order is 2021, 2018, 2015, so the panel must sort by start date descending instead of
        // appending.
        foreach (TreeNode item in work.Nodes)
            panel.AddToRightTree(item);

        var rightWork = Section(panel.RightTree, "work");
        // Adding a single item recreates its section under a root node whose text must be resume.
        Assert.Equal("resume", rightWork.Parent.Text);
        Assert.Equal(["Kotlin Works (Kotlin developer)", "Acme (Engineer)", "Old Co (Intern)"],
            rightWork.Nodes.Cast<TreeNode>().Select(n => n.Text));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_fourth_section_in_trial_mode_raises_TrialLimitReached_and_is_not_added(bool dragAnItemOfIt)
    {
        using var panel = NewPanel();
        panel.PopulateLeftFromJson(Resume);
        panel.IsTrialMode = true;
        // With the limit at 3, the three sections added below use up the trial allowance, so any
        // further top-level section must be refused.
        panel.MaxLevel1NodesInTrial = 3;
        var limitReached = 0;
        // Counts raised events, since the assertion expects exactly one, for the refused add.
        panel.TrialLimitReached += (_, _) => limitReached++;
        foreach (var name in new[] { "basics", "work", "education" })
            panel.AddToRightTree(Section(panel.LeftTree, name));

        var skills = Section(panel.LeftTree, "skills");
        // Adding either the whole section or one of its items is refused, because the item would
        // also bring in the new skills section.
        panel.AddToRightTree(dragAnItemOfIt ? skills.Nodes[0] : skills);

        Assert.Equal(1, limitReached);
        // Only the three allowed sections remain, showing that the refused node was not partly
        // added.
        Assert.Equal(["basics", "work", "education"], panel.RightTree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AI_extraction_puts_the_chosen_nodes_in_the_right_tree(bool answerWithIds)
    {
        // The assistant picks the catalog entries that mention Kotlin; without ids the engine
        // ranks the entries by the job ad's words instead.
        var assistant = new FakeAssistant(catalogJson => answerWithIds
            ? JsonSerializer.Serialize(new
            {
                selected = JsonNode.Parse(catalogJson)!.AsArray()
                    .Where(item => ((string)item!["text"]!).Contains("Kotlin"))
                    .Select(item => new { id = (string)item!["id"]!, confidence = 90 })
            })
            : """{"selected":[{"id":"node-0099","confidence":90}]}""");
        using var panel = NewPanel(assistant);
        panel.PopulateLeftFromJson(Resume);
        // At most two picks are allowed, and the expected result is one work item and one skill.
        panel.MaxAiSelections = 2;
        // The ad words feed the selection instruction and also drive the ranking that takes over
        // when the reply names no usable entry.
        panel.SetJobAdText("Kotlin developer wanted");

        bool added;
        // The async run is waited on synchronously inside the scope so that any dialog it shows is
        // still intercepted and dismissed.
        using (WindowTestSupport.DismissMessageBoxes())
            added = panel.RunAiExtractionAsync().GetAwaiter().GetResult();

        Assert.True(added);
        Assert.True(panel.HasAiGeneratedContent);
        var right = panel.RightTree.Nodes[0];
        // Basics appears in the right tree even though neither reply picks anything from it.
        Assert.Equal(["basics", "work", "skills"], right.Nodes.Cast<TreeNode>().Select(n => n.Text));
        Assert.Equal("Kotlin Works (Kotlin developer)", Section(panel.RightTree, "work").Nodes.Cast<TreeNode>().Single().Text);
        Assert.Equal("Kotlin", Section(panel.RightTree, "skills").Nodes.Cast<TreeNode>().Single().Text);
    }

    [Theory]
    // Named both by id and by path the entry is one pick, and ranking by the ad fills the other slot.
    [InlineData("""{"selected":[{"id":"{id}","path":"{path}","confidence":90}]}""", 1, "Kotlin Works (Kotlin developer)", "Old Co (Intern)")]
    // Below the minimum confidence (60) the entry is no pick, and ranking fills both slots.
    [InlineData("""{"selected":[{"id":"{id}","confidence":40}]}""", 0, "Kotlin Works (Kotlin developer)", "Kotlin")]
    // JSON after a bracketed phrase is still read, with its confidence.
    [InlineData("""Picks [see below]: {"selected":[{"id":"{id}","confidence":"90%"}]}""", 1, "Kotlin Works (Kotlin developer)", "Old Co (Intern)")]
    public void AI_extraction_of_a_reply_that_picks_Old_Co_fills_the_other_slots_by_ranking(string reply, int withScore, params string[] expected)
    {
        // The reply is built after seeing the catalog, so the placeholders become the real id and
        // path of the third work entry, which ranking by the ad never picks on its own.
        var assistant = new FakeAssistant(catalogJson =>
        {
            var oldCo = JsonNode.Parse(catalogJson)!.AsArray().First(item => ((string)item!["text"]!).StartsWith("Old Co"))!;
            return reply.Replace("{id}", (string)oldCo["id"]!).Replace("{path}", (string)oldCo["path"]!);
        });
        using var panel = NewPanel(assistant);
        panel.PopulateLeftFromJson(Resume);
        panel.MaxAiSelections = 2;
        panel.SetJobAdText("Kotlin developer wanted");
        var messages = new List<string>();

        using (WindowTestSupport.DismissMessageBoxes(messages))
            panel.RunAiExtractionAsync().GetAwaiter().GetResult();

        // Basics is skipped and the items of the remaining sections are flattened in tree order,
        // so expected lists picks and ranked fills across work and skills.
        Assert.Equal(expected, panel.RightTree.Nodes[0].Nodes.Cast<TreeNode>().Where(n => n.Text != "basics")
            .SelectMany(n => n.Nodes.Cast<TreeNode>()).Select(n => n.Text));
        // The summary counts picks that kept a confidence against slots filled by ranking. For
        // example, the first row gives 1 and 2 - 1 = 1, and the second row gives 0 and 2.
        Assert.Contains(string.Format(Resource1.AICustomizer_Info_ConfidenceSummary, withScore, expected.Length - withScore), messages);
    }

    /// <summary>
    /// Without a given assistant the reply is an empty string.
    /// </summary>
    private static CustomizePanel NewPanel(IAiRewriteAssistant? assistant = null) =>
        new(assistant ?? new FakeAssistant(_ => ""), new FakePromptService(), new NullLogger());

    /// <summary>
    /// Looks one level under the root; Single throws if the section is absent or appears twice.
    /// </summary>
    private static TreeNode Section(TreeView tree, string name) =>
        tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == name);

    private sealed class FakeAssistant(Func<string, string> reply) : IAiRewriteAssistant
    {
        /// <summary>
        /// The reply function receives the resumeJson argument, which the reply builders above read
        /// as an array of entries with id, path and text.
        /// </summary>
        public Task<AiRewriteResult> GenerateRewriteInsightAsync(string jdText, string resumeJson, string tone, CancellationToken cancellationToken = default) =>
            Task.FromResult(new AiRewriteResult(Success: true, Content: reply(resumeJson), ErrorMessage: ""));
    }

    private sealed class FakePromptService : IAiPromptService
    {
        public string GetSystemInstruction(string providerName, string tone = null!) => "";
        public string BuildMatchingPrompt(string jdText, string resumeJson, string tone) => "";
        /// <summary>
        /// Passing the ad through puts its words into the instruction; the other prompt builders
        /// return empty strings.
        /// </summary>
        public string BuildCustomizerSelectionInstruction(string jobAdText, int maxSelections, int minConfidencePercent) => jobAdText;
        public string BuildHeuristicAnalyzerInstruction(string inputText, string localHeuristicReport) => "";
    }

    private sealed class NullLogger : IAppLogger
    {
        public void LogTrace(string message, params object[] args) { }
        public void LogDebug(string message, params object[] args) { }
        public void LogInformation(string message, params object[] args) { }
        public void LogWarning(string message, params object[] args) { }
        public void LogError(Exception ex, string message, params object[] args) { }
        public void LogCritical(Exception ex, string message, params object[] args) { }
    }
}
