/*
 * Assembles a JSON Resume object from a tree of resume nodes. A scope is derived once from the
 * tree, each section builder runs against that scope, and every section goes through
 * AddIfNotEmpty. The order of the calls is the order of the keys in the returned object.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using LanneVio.Abstractions;

namespace LanneVio.Exporter.jsonresume;

public static class Orchestrator
{
    public static JsonNode BuildJsonResumeFromNodes(IEnumerable<ResumeNode> tree)
    {
        var root = new JsonObject();
        // The scope is computed once and shared by every section builder, rather than each builder
        // reading the tree again.
        var scope = ResumeTreeBuilder.GetScope(tree);

        ResumeTreeBuilder.AddIfNotEmpty(root, "work", ResumeTreeBuilder.BuildWork(scope));
        ResumeTreeBuilder.AddIfNotEmpty(root, "education", ResumeTreeBuilder.BuildEducation(scope));
        ResumeTreeBuilder.AddIfNotEmpty(root, "skills", ResumeTreeBuilder.BuildSkills(scope));
        ResumeTreeBuilder.AddIfNotEmpty(root, "certificates", ResumeTreeBuilder.BuildCertificates(scope));
        ResumeTreeBuilder.AddIfNotEmpty(root, "references", ResumeTreeBuilder.BuildReferences(scope));
        ResumeTreeBuilder.AddIfNotEmpty(root, "interests", ResumeTreeBuilder.BuildInterests(scope));
        ResumeTreeBuilder.AddIfNotEmpty(root, "volunteer", ResumeTreeBuilder.BuildVolunteer(scope));
        ResumeTreeBuilder.AddIfNotEmpty(root, "projects", ResumeTreeBuilder.BuildProjects(scope));
        ResumeTreeBuilder.AddIfNotEmpty(root, "awards", ResumeTreeBuilder.BuildAwards(scope));
        ResumeTreeBuilder.AddIfNotEmpty(root, "publications", ResumeTreeBuilder.BuildPublications(scope));
        ResumeTreeBuilder.AddIfNotEmpty(root, "languages", ResumeTreeBuilder.BuildLanguages(scope));

        return root;
    }
}
