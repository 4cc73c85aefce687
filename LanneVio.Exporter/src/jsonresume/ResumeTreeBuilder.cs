/*
 * Turns a parsed ResumeNode tree into the section arrays of a JSON Resume document. GetScope can
 * first unwrap a top-level "resume" node, and its result is what the Build methods search. Each
 * Build method finds its section through TryGetSection, by exact name and then by prefix. It
 * returns null when the section is absent, otherwise a JsonArray with one JsonObject per child
 * node. Scalar fields come from NodeParsingHelpers.GetValue or GetDate, and list fields come from
 * BuildStringArray. AddIfNotEmpty lets a caller attach a result only when it holds something.
 */
using System.Text.Json.Nodes;
using LanneVio.Abstractions;
using LanneVio.Shared;

namespace LanneVio.Exporter.jsonresume
{
    /// <summary>
    /// Builds JSON Resume sections from the ResumeNode tree.
    /// </summary>
    public static class ResumeTreeBuilder
    {

        /// <summary>
        /// Used both as the child name looked up and as the output property for publications,
        /// certificates, references, interests, skills, projects and work.
        /// </summary>
        private const string _nameKey = "name";

        // ---- Awards ----

        public static JsonNode? BuildAwards(IEnumerable<ResumeNode> scope)
        {
            // A missing section gives null, while a section whose children are all skipped gives
            // an empty array; AddIfNotEmpty drops both alike.
            var n = TryGetSection(scope, "awards");
            if (n == null) return null;
            var arr = new JsonArray();
            foreach (var ch in n.Children)
            {
                // A child with no sub-nodes and blank text would only produce an object of empty
                // fields, so it is left out.
                if (IsEmptyLeaf(ch)) continue;
                arr.Add(new JsonObject
                {
                    ["title"] = NodeParsingHelpers.GetValue(ch, "title") ?? Nz(ch.Text?.Trim()),
                    ["date"] = NodeParsingHelpers.GetDate(ch, "date"),
                    ["awarder"] = NodeParsingHelpers.GetValue(ch, "awarder"),
                    ["summary"] = NodeParsingHelpers.GetValue(ch, "summary")
                });
            }
            return arr;
        }

        // ---- Publications ----

        public static JsonNode? BuildPublications(IEnumerable<ResumeNode> scope)
        {
            var n = TryGetSection(scope, "publications");
            if (n == null) return null;
            var arr = new JsonArray();
            foreach (var ch in n.Children)
            {
                if (IsEmptyLeaf(ch)) continue;
                // The entry name falls back to the node's trimmed text, as in the other sections.
                arr.Add(new JsonObject
                {
                    [_nameKey] = NodeParsingHelpers.GetValue(ch, _nameKey) ?? Nz(ch.Text?.Trim()),
                    ["publisher"] = NodeParsingHelpers.GetValue(ch, "publisher"),
                    ["releaseDate"] = NodeParsingHelpers.GetDate(ch, "releaseDate"),
                    ["url"] = NodeParsingHelpers.GetValue(ch, "url"),
                    ["summary"] = NodeParsingHelpers.GetValue(ch, "summary")
                });
            }
            return arr;
        }

        // ---- Certificates ----

        public static JsonNode? BuildCertificates(IEnumerable<ResumeNode> scope)
        {
            var n = TryGetSection(scope, "certificates");
            if (n == null) return null;
            var arr = new JsonArray();
            foreach (var ch in n.Children)
            {
                if (IsEmptyLeaf(ch)) continue;
                arr.Add(new JsonObject
                {
                    [_nameKey] = NodeParsingHelpers.GetValue(ch, _nameKey) ?? Nz(ch.Text?.Trim()),
                    ["date"] = NodeParsingHelpers.GetDate(ch, "date"),
                    ["issuer"] = NodeParsingHelpers.GetValue(ch, "issuer"),
                    ["url"] = NodeParsingHelpers.GetValue(ch, "url")
                });
            }
            return arr;
        }

        // ---- References ----

        public static JsonNode? BuildReferences(IEnumerable<ResumeNode> scope)
        {
            var n = TryGetSection(scope, "references");
            if (n == null) return null;
            var arr = new JsonArray();
            foreach (var ch in n.Children)
            {
                if (IsEmptyLeaf(ch)) continue;
                arr.Add(new JsonObject
                {
                    [_nameKey] = NodeParsingHelpers.GetValue(ch, _nameKey) ?? Nz(ch.Text?.Trim()),
                    ["reference"] = NodeParsingHelpers.GetValue(ch, "reference")
                                    ?? NodeParsingHelpers.GetValue(ch, "text")
                                    ?? NodeParsingHelpers.GetValue(ch, "summary")
                });
            }
            return arr;
        }

        // ---- Interests ----

        public static JsonNode? BuildInterests(IEnumerable<ResumeNode> scope)
        {
            var n = TryGetSection(scope, "interests");
            if (n == null) return null;
            var arr = new JsonArray();
            foreach (var ch in n.Children)
            {
                if (IsEmptyLeaf(ch)) continue;
                arr.Add(new JsonObject
                {
                    [_nameKey] = NodeParsingHelpers.GetValue(ch, _nameKey) ?? Nz(ch.Text?.Trim()),
                    ["keywords"] = BuildStringArray(ch, "keywords")
                });
            }
            return arr;
        }

        // ---- Education ----

        public static JsonNode? BuildEducation(IEnumerable<ResumeNode> scope)
        {
            var n = TryGetSection(scope, "education");
            if (n == null) return null;
            var arr = new JsonArray();
            foreach (var ch in n.Children)
            {
                if (IsEmptyLeaf(ch)) continue;
                // The institution falls back to the entry's own text, so an entry written as a
                // single line still yields a named object.
                arr.Add(new JsonObject
                {
                    ["institution"] = NodeParsingHelpers.GetValue(ch, "institution") ?? Nz(ch.Text?.Trim()),
                    ["area"] = NodeParsingHelpers.GetValue(ch, "area"),
                    ["studyType"] = NodeParsingHelpers.GetValue(ch, "studyType"),
                    ["url"] = NodeParsingHelpers.GetValue(ch, "url"),
                    ["score"] = NodeParsingHelpers.GetValue(ch, "score"),
                    ["startDate"] = NodeParsingHelpers.GetDate(ch, "startDate"),
                    ["endDate"] = NodeParsingHelpers.GetDate(ch, "endDate"),
                    ["courses"] = BuildStringArray(ch, "courses")
                });
            }
            return arr;
        }

        // ---- Skills ----

        public static JsonNode? BuildSkills(IEnumerable<ResumeNode> scope)
        {
            var n = TryGetSection(scope, "skills");
            if (n == null) return null;
            var arr = new JsonArray();
            foreach (var ch in n.Children)
            {
                // The name is read as a string here so it can be passed through Nz. Unlike the
                // other sections, no IsEmptyLeaf check runs, so a blank child still yields an
                // object with an empty name and an empty keywords array.
                string? val = NodeParsingHelpers.GetValue(ch, _nameKey)?.GetValue<string>();
                val ??= ch.Text?.Trim();
                arr.Add(new JsonObject
                {
                    [_nameKey] = Nz(val),
                    ["level"] = NodeParsingHelpers.GetValue(ch, "level"),
                    ["keywords"] = BuildStringArray(ch, "keywords")
                });
            }
            return arr;
        }

        // ---- Languages ----

        public static JsonNode? BuildLanguages(IEnumerable<ResumeNode> scope)
        {
            var n = TryGetSection(scope, "languages");
            if (n == null) return null;
            var arr = new JsonArray();
            foreach (var ch in n.Children)
            {
                if (IsEmptyLeaf(ch)) continue;
                arr.Add(new JsonObject
                {
                    ["language"] = NodeParsingHelpers.GetValue(ch, "language") ?? Nz(ch.Text?.Trim()),
                    ["fluency"] = NodeParsingHelpers.GetValue(ch, "fluency"),
                    ["native"] = NodeParsingHelpers.GetValue(ch, "native"),
                    ["keywords"] = BuildStringArray(ch, "keywords")
                });
            }
            return arr;
        }


        /// <summary>
        /// Unwrap the top-level "resume" container if present.
        /// Returns the children of the "resume" node, or the original tree.
        /// </summary>
        public static IEnumerable<ResumeNode> GetScope(IEnumerable<ResumeNode> tree)
        {
            // When no "resume" node is found, or it has null Children, the tree itself is
            // returned. Callers can therefore pass either a wrapped or an unwrapped tree.
            var resumeNode = NodeParsingHelpers.FindNode(tree, "resume");
            return resumeNode?.Children ?? tree;
        }

        /// <summary>
        /// The exact-name match is tried before the prefix match, so a node named exactly "work" is
        /// chosen over a sibling that merely starts with "work".
        /// </summary>
        private static ResumeNode? TryGetSection(IEnumerable<ResumeNode> scope, string name)
        {
            return NodeParsingHelpers.FindNode(scope, name)
                ?? NodeParsingHelpers.FindNodeWithPrefix(scope, name);
        }

        /// <summary>
        /// Only a node with both zero children and null, empty or whitespace text counts as empty.
        /// </summary>
        private static bool IsEmptyLeaf(ResumeNode n)
            => n.Children.Count == 0 && string.IsNullOrWhiteSpace(n.Text);

        /// <summary>
        /// Only null, an empty array and an empty object are skipped. Any other value, including an
        /// empty string value, is written and replaces an existing entry under the same key.
        /// </summary>
        public static void AddIfNotEmpty(JsonObject root, string key, JsonNode? value)
        {
            if (value == null) return;
            if (value is JsonArray arr && arr.Count == 0) return;
            if (value is JsonObject obj && obj.Count == 0) return;
            root[key] = value;
        }


        /// <summary>
        /// Two input forms are accepted: a sub-node whose children each hold one item, or a single
        /// inline value split on commas and semicolons. The result is never null; it is empty when
        /// neither form yields text.
        /// </summary>
        private static JsonArray BuildStringArray(ResumeNode parent, string name)
        {
            var sub = NodeParsingHelpers.FindNode(parent.Children, name)
                      ?? NodeParsingHelpers.FindNodeWithPrefix(parent.Children, name);

            var arr = new JsonArray();

            // The sub-node form takes precedence only when the sub-node has children. A matching
            // node without children falls through to the inline form.
            if (sub is { Children.Count: > 0 })
            {
                foreach (var ch in sub.Children)
                {
                    // Each item uses ParseColonValue's result, or the trimmed text when that
                    // returns null. Items that end up blank are dropped.
                    var v = NodeParsingHelpers.ParseColonValue(ch.Text) ?? ch.Text?.Trim();
                    if (!string.IsNullOrWhiteSpace(v))
                        arr.Add(JsonValue.Create(v));
                }
                return arr;
            }

            // A missing inline value becomes an empty string, so the split below is simply
            // skipped.
            var inline = NodeParsingHelpers.GetValue(parent, name)?.GetValue<string>() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(inline))
            {
                // For example, "C#, SQL;Go" splits into "C#", " SQL" and "Go", and trimming stores
                // ["C#","SQL","Go"]. RemoveEmptyEntries drops zero-length pieces such as the one
                // between ",;".
                foreach (var part in inline.Split([',', ';'],
                             StringSplitOptions.RemoveEmptyEntries))
                    arr.Add(JsonValue.Create(part.Trim()));
            }

            return arr;
        }

        /// <summary>
        /// Maps null, empty and whitespace-only input to an empty string and returns any other
        /// input unchanged, without trimming.
        /// </summary>
        private static string Nz(string? s) => string.IsNullOrWhiteSpace(s) ? string.Empty : s;

        // ---- Volunteer ----
        public static JsonNode? BuildVolunteer(IEnumerable<ResumeNode> scope)
        {
            // Volunteer entries take their organization from an "organization" child or from the
            // entry's text.
            var n = TryGetSection(scope, "volunteer");
            if (n == null) return null;
            var arr = new JsonArray();
            foreach (var ch in n.Children)
            {
                if (IsEmptyLeaf(ch)) continue;
                arr.Add(new JsonObject
                {
                    ["organization"] = NodeParsingHelpers.GetValue(ch, "organization") ?? Nz(ch.Text?.Trim()),
                    ["position"] = NodeParsingHelpers.GetValue(ch, "position"),
                    ["url"] = NodeParsingHelpers.GetValue(ch, "url"),
                    ["startDate"] = NodeParsingHelpers.GetDate(ch, "startDate"),
                    ["endDate"] = NodeParsingHelpers.GetDate(ch, "endDate"),
                    ["summary"] = NodeParsingHelpers.GetValue(ch, "summary")
                });
            }
            return arr;
        }

        // ---- Projects ----
        public static JsonNode? BuildProjects(IEnumerable<ResumeNode> scope)
        {
            // Projects combine scalar fields with two list fields, roles and highlights, each
            // built by BuildStringArray from the same entry.
            var n = TryGetSection(scope, "projects");
            if (n == null) return null;
            var arr = new JsonArray();
            foreach (var ch in n.Children)
            {
                if (IsEmptyLeaf(ch)) continue;
                arr.Add(new JsonObject
                {
                    [_nameKey] = NodeParsingHelpers.GetValue(ch, _nameKey) ?? Nz(ch.Text?.Trim()),
                    ["startDate"] = NodeParsingHelpers.GetDate(ch, "startDate"),
                    ["endDate"] = NodeParsingHelpers.GetDate(ch, "endDate"),
                    ["description"] = NodeParsingHelpers.GetValue(ch, "description"),
                    ["url"] = NodeParsingHelpers.GetValue(ch, "url"),
                    ["entity"] = NodeParsingHelpers.GetValue(ch, "entity"),
                    ["roles"] = BuildStringArray(ch, "roles"),
                    ["highlights"] = BuildStringArray(ch, "highlights")
                });
            }
            return arr;
        }

        // ---- Work ----
        public static JsonNode? BuildWork(IEnumerable<ResumeNode> scope)
        {
            // Work entries put the employer under "name". As in projects, dates go through GetDate
            // while the remaining scalars are copied through GetValue.
            var n = TryGetSection(scope, "work");
            if (n == null) return null;
            var arr = new JsonArray();
            foreach (var ch in n.Children)
            {
                if (IsEmptyLeaf(ch)) continue;
                arr.Add(new JsonObject
                {
                    [_nameKey] = NodeParsingHelpers.GetValue(ch, _nameKey) ?? Nz(ch.Text?.Trim()),
                    ["position"] = NodeParsingHelpers.GetValue(ch, "position"),
                    ["url"] = NodeParsingHelpers.GetValue(ch, "url"),
                    ["summary"] = NodeParsingHelpers.GetValue(ch, "summary"),
                    ["startDate"] = NodeParsingHelpers.GetDate(ch, "startDate"),
                    ["endDate"] = NodeParsingHelpers.GetDate(ch, "endDate"),
                    ["highlights"] = BuildStringArray(ch, "highlights")
                });
            }
            return arr;
        }
    }
}
