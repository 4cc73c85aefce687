using System.Text.Json.Nodes;

namespace LanneVio.Modules.Matcher.Core;

/// <summary>
/// The résumé JSON the matcher reads.
/// </summary>
public sealed class ResumeModel
{
    public JsonNode? Root { get; init; }

    public static ResumeModel FromJson(string json) => new() { Root = JsonNode.Parse(json) };
}

/// <summary>
/// One matchable piece of the résumé: its kind (Summary, Skill, Work...), text, path, node and the
/// object that holds it.
/// </summary>
public sealed record CvItem(string Source, string Text, string Path, JsonNode? Node, JsonObject Parent);

/// <summary>
/// A section's score from 0 to 1.
/// </summary>
public sealed record MatchScore(string Section, double Score);

public sealed record MatchResult(
    MatchScore Ansvarsomrader,
    MatchScore Hovedoppgaver,
    MatchScore Kvalifikasjoner,
    double OverallScore);

/// <summary>
/// A CV item linked to a requirement, with its similarity (0 to 1), the terms both share and the
/// JSON of the item and its parent.
/// </summary>
public sealed record CvHit(
    string Source,
    string Path,
    string Text,
    double Score,
    IReadOnlyList<string> OverlapTokens,
    string NodeJson,
    string ParentJson);

/// <summary>
/// A requirement line of the posting with its best CV hits, best first.
/// </summary>
public sealed record RequirementLink(string Section, string Requirement, IReadOnlyList<CvHit> Hits);

public enum MatchRecommendationKind
{
    StrengthenSection,
    ReviewRequirement,
    PromoteEvidence
}

public sealed record MatchRecommendation(
    MatchRecommendationKind Kind,
    string Section,
    string Requirement,
    string? Source,
    string? Text);
