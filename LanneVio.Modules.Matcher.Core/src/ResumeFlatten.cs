/*
 * Walks a resume JSON document and flattens the parts used for matching into a list of items, each
 * with a kind label, its text, a dotted path, the node itself and its parent object. Items come in
 * a fixed order: summary, skill keywords, work highlights, project highlights, then education
 * area, study type and courses. Any section with the wrong shape is skipped silently.
 */
using System.Text.Json.Nodes;

namespace LanneVio.Modules.Matcher.Core;

public static class ResumeFlatten
{
	/// <summary>
	/// String values give their raw text; numbers, objects and other nodes fall back to their JSON
	/// text, so 42 becomes "42".
	/// </summary>
	private static string ReadString(JsonNode n) => n is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : n.ToString();

	public static List<CvItem> EnumerateItems(ResumeModel resume)
	{
		var list = new List<CvItem>();
		// A missing or non-object root gives an empty list instead of throwing.
		if (resume.Root is not JsonObject root) return list;

		// basics.summary
		if (root["basics"] is JsonObject basics && basics["summary"] is JsonNode summaryNode)
			list.Add(new CvItem("Summary", ReadString(summaryNode), "basics.summary", summaryNode, basics));

		// skills[*].keywords[*]
		if (root["skills"] is JsonArray skills)
		{
			for (int i = 0; i < skills.Count; i++)
			{
				if (skills[i] is JsonObject sk && sk["keywords"] is JsonArray kw)
					for (int j = 0; j < kw.Count; j++)
					{
						var node = kw[j];
						// The path records both indices, so the first keyword of the second skill
						// is skills[1].keywords[0], and the parent passed along is that skill
						// object.
						list.Add(new CvItem("Skill", ReadString(node), $"skills[{i}].keywords[{j}]", node, sk));
					}
			}
		}

		// work[*].highlights[*]
		if (root["work"] is JsonArray work)
		{
			for (int i = 0; i < work.Count; i++)
			{
				if (work[i] is JsonObject w && w["highlights"] is JsonArray hs)
					for (int j = 0; j < hs.Count; j++)
					{
						var node = hs[j];
						list.Add(new CvItem("Work", ReadString(node), $"work[{i}].highlights[{j}]", node, w));
					}
			}
		}

		// projects[*].highlights[*] (ikke-standard, men nyttig)
		if (root["projects"] is JsonArray projects)
		{
			for (int i = 0; i < projects.Count; i++)
			{
				if (projects[i] is JsonObject p && p["highlights"] is JsonArray hs)
					for (int j = 0; j < hs.Count; j++)
					{
						var node = hs[j];
						list.Add(new CvItem("Project", ReadString(node), $"projects[{i}].highlights[{j}]", node, p));
					}
			}
		}

		// education[*].area/studyType/courses[*]
		if (root["education"] is JsonArray edu)
		{
			for (int i = 0; i < edu.Count; i++)
			{
				if (edu[i] is JsonObject e)
				{
					if (e["area"] is JsonNode area)
						list.Add(new CvItem("Education", ReadString(area), $"education[{i}].area", area, e));
					if (e["studyType"] is JsonNode st)
						list.Add(new CvItem("Education", st.ToString(), $"education[{i}].studyType", st, e));
					if (e["courses"] is JsonArray cs)
						for (int j = 0; j < cs.Count; j++)
						{
							var node = cs[j];
							list.Add(new CvItem("Education", ReadString(node), $"education[{i}].courses[{j}]", node, e));
						}
				}
			}
		}
		return list;
	}
}
