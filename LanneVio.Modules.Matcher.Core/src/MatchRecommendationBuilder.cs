/*
 * Turns a match summary and per-requirement evidence links into a short ordered list of advice:
 * strengthen the lowest-scoring section, review the requirement with the weakest evidence, and
 * promote the strongest single hit. The last two are added only when their scores fall on the
 * right side of 0.2, and the list is then de-duplicated and capped.
 */
using System;
using System.Linq;
using System.Collections.Generic;
namespace LanneVio.Modules.Matcher.Core;

public static class MatchRecommendationBuilder
{
	public static IReadOnlyList<MatchRecommendation> Build(
		MatchResult summary,
		IReadOnlyList<RequirementLink> links,
		int maxRecommendations = 3)
	{
		ArgumentNullException.ThrowIfNull(summary);
		ArgumentNullException.ThrowIfNull(links);

		var recommendations = new List<MatchRecommendation>();
		var weakestSection = GetWeakestSection(summary);
		recommendations.Add(new MatchRecommendation(
			MatchRecommendationKind.StrengthenSection,
			weakestSection.Section,
			string.Empty,
			null,
			null));

		// A link with no hits scores 0, so it sorts first; ties are broken by requirement text,
		// ignoring case.
		var weakestRequirement = links
			.OrderBy(link => GetBestHitScore(link))
			.ThenBy(link => link.Requirement, StringComparer.CurrentCultureIgnoreCase)
			.FirstOrDefault();

		if (weakestRequirement != null && GetBestHitScore(weakestRequirement) < 0.2)
		{
			recommendations.Add(new MatchRecommendation(
				MatchRecommendationKind.ReviewRequirement,
				weakestRequirement.Section,
				weakestRequirement.Requirement,
				null,
				null));
		}

		var strongestHit = links
			.SelectMany(link => link.Hits)
			.OrderByDescending(hit => hit.Score)
			.ThenBy(hit => hit.Path, StringComparer.Ordinal)
			.FirstOrDefault();

		if (strongestHit != null && strongestHit.Score >= 0.2)
		{
			// If the same hit sits in several links, the first such link supplies the section and
			// requirement.
			var linked = links.First(link => link.Hits.Contains(strongestHit));
			recommendations.Add(new MatchRecommendation(
				MatchRecommendationKind.PromoteEvidence,
				linked.Section,
				linked.Requirement,
				strongestHit.Source,
				strongestHit.Text));
		}

		// The section advice is always first, so a cap of 1 keeps only it, and a cap of 0 gives an
		// empty list.
		return recommendations.Distinct().Take(maxRecommendations).ToArray();
	}

	private static MatchScore GetWeakestSection(MatchResult summary)
		=> new[] { summary.Ansvarsomrader, summary.Hovedoppgaver, summary.Kvalifikasjoner }
			.OrderBy(score => score.Score)
			.ThenBy(score => score.Section, StringComparer.CurrentCultureIgnoreCase)
			.First();

	private static double GetBestHitScore(RequirementLink link)
		=> link.Hits.Count == 0 ? 0 : link.Hits.Max(hit => hit.Score);
}
