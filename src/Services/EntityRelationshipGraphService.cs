/*
 * Builds a graph of one project's work items, bugs, test cases and modules, with typed, weighted
 * edges that each cite the artifacts they came from. Nodes are keyed case-insensitively by
 * "Type:id", so a module or bug reached from several places becomes one node. Edges are collected
 * in order and deduplicated at the end.
 */
using System.Linq;
using FennoFen.Api.Models;
using System.Text.Json;

namespace FennoFen.Api.Services;

public sealed class EntityRelationshipGraphService(ProjectContextStore projectStore)
{
    /// <summary>
    /// Returns null when the store has no project with that id.
    /// </summary>
    public EntityRelationshipGraph? Build(string projectId)
    {
        var project = projectStore.GetProject(projectId);
        return project is null ? null : Build(project);
    }

    public EntityRelationshipGraph Build(ProjectContext project)
    {
        var nodes = new Dictionary<string, EntityGraphNode>(StringComparer.OrdinalIgnoreCase);
        var edges = new List<EntityGraphEdge>();

        foreach (var item in project.WorkItems)
        {
            var id = NodeId("WorkItem", item.Id);
            nodes[id] = new EntityGraphNode(id, "WorkItem", item.Title, [item.Area, item.Risk, ..item.Modules]);
            foreach (var module in item.Modules)
            {
                var moduleId = NodeId("Module", module);
                // Keys ignore case, so TryAdd keeps the first spelling seen as the module's label.
                nodes.TryAdd(moduleId, new EntityGraphNode(moduleId, "Module", module, [module]));
                // High risk weights the edge 1.0, and any other risk 0.6.
                edges.Add(new EntityGraphEdge(id, moduleId, "touches-module", item.Risk.Equals("High", StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.6, [new SourceArtifact("WorkItem", item.Id.ToString(), item.Title)]));
            }
            foreach (var bugId in item.RelatedBugs)
            {
                // A related bug id missing from the project's bug list is skipped and gets no node
                // or edge.
                var bug = project.Bugs.FirstOrDefault(candidate => candidate.Id == bugId);
                if (bug is not null)
                {
                    var bugNode = NodeId("Bug", bug.Id);
                    nodes[bugNode] = new EntityGraphNode(bugNode, "Bug", bug.Title, [bug.Module, bug.Severity]);
                    edges.Add(new EntityGraphEdge(id, bugNode, "has-related-defect", bug.Severity.Equals("High", StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.7, [new SourceArtifact("WorkItem", item.Id.ToString(), item.Title), new SourceArtifact("Bug", bug.Id.ToString(), bug.Title)]));
                }
            }
            foreach (var testId in item.RelatedTests)
            {
                var test = project.Tests.FirstOrDefault(candidate => candidate.Id == testId);
                if (test is not null)
                {
                    var testNode = NodeId("TestCase", test.Id);
                    nodes[testNode] = new EntityGraphNode(testNode, "TestCase", test.Title, [test.Automation, test.LastRun]);
                    // This edge runs from the test to the work item. Automated tests weigh 0.8,
                    // and others 0.5.
                    edges.Add(new EntityGraphEdge(testNode, id, "validates", test.Automation.Equals("Automated", StringComparison.OrdinalIgnoreCase) ? 0.8 : 0.5, [new SourceArtifact("TestCase", test.Id.ToString(), test.Title), new SourceArtifact("WorkItem", item.Id.ToString(), item.Title)]));
                }
            }
        }

        // This second pass gives every bug a module edge, including bugs that no work item refers
        // to. TryAdd leaves first-pass bug nodes in place.
        foreach (var bug in project.Bugs)
        {
            var bugNode = NodeId("Bug", bug.Id);
            nodes.TryAdd(bugNode, new EntityGraphNode(bugNode, "Bug", bug.Title, [bug.Module, bug.Severity]));
            var moduleId = NodeId("Module", bug.Module);
            nodes.TryAdd(moduleId, new EntityGraphNode(moduleId, "Module", bug.Module, [bug.Module]));
            edges.Add(new EntityGraphEdge(bugNode, moduleId, "affects-module", bug.Severity.Equals("High", StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.6, [new SourceArtifact("Bug", bug.Id.ToString(), bug.Title)]));
        }

        return new EntityRelationshipGraph(
            project.Id,
            nodes.Values.OrderBy(node => node.Type).ThenBy(node => node.Label).ToArray(),
            edges.DistinctBy(edge => $"{edge.SourceId}:{edge.TargetId}:{edge.Relationship}", StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// For example, NodeId("Bug", 17) gives "Bug:17".
    /// </summary>
    private static string NodeId(string type, object id) => $"{type}:{id}";
}
