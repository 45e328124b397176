/*
 * Turns one project's work items, bugs and test cases into a flat list of knowledge facts, each
 * with a kind, subject, statement, source artifacts, tags and a "High" or "Medium" confidence.
 * Extract walks the collections in a fixed order: work items, then individual bugs, bug clusters
 * per module, tests, and finally one summary per module named by work items. Work-item text goes
 * through sentence splitting, whitespace cleanup and keyword matching to produce rule, assumption,
 * open-question and edge-case facts. Every fact passes through CreateFact, which derives its id
 * from kind, subject and statement.
 */
namespace FennoFen.Api.Services;

using FennoFen.Api.Models;

public sealed class KnowledgeExtractionService
{
    /// <summary>
    /// Facts appear in the order they are produced, so all facts for one work item stay together
    /// ahead of any bug, test or module fact. Every keyword and severity check ignores case.
    /// </summary>
    public IReadOnlyList<KnowledgeFact> Extract(ProjectContext project)
    {
        var facts = new List<KnowledgeFact>();

        foreach (var item in project.WorkItems)
        {
            facts.Add(CreateFact(
                project.Id,
                "BusinessCapability",
                item.Area,
                $"The {item.Area} area needs capability: {item.Title}.",
                [new SourceArtifact("WorkItem", item.Id.ToString(), item.Title)],
                [item.Area, item.Risk, .. item.Modules],
                "Medium"));

            // ExtractBusinessRules never returns an empty list, so each work item yields at least
            // one BusinessRule fact. Rule confidence follows the item's risk: "high" gives High,
            // any other value gives Medium.
            foreach (var rule in ExtractBusinessRules(item))
            {
                facts.Add(CreateFact(
                    project.Id,
                    "BusinessRule",
                    item.Title,
                    rule,
                    [new SourceArtifact("WorkItem", item.Id.ToString(), item.Title)],
                    [item.Area, item.Risk, "business-rule", .. item.Modules],
                    item.Risk.Equals("High", StringComparison.OrdinalIgnoreCase) ? "High" : "Medium"));
            }

            foreach (var criterion in item.AcceptanceCriteria)
            {
                facts.Add(CreateFact(
                    project.Id,
                    "AcceptanceRule",
                    item.Title,
                    criterion,
                    [new SourceArtifact("WorkItem", item.Id.ToString(), item.Title)],
                    [item.Area, item.Risk, "acceptance-criteria", .. item.Modules],
                    "Medium"));
            }

            // A single sentence can yield several signals here, for example both an Assumption and
            // an EdgeCase.
            foreach (var signal in ExtractAssumptionSignals(item))
            {
                facts.Add(CreateFact(
                    project.Id,
                    signal.Kind,
                    item.Title,
                    signal.Statement,
                    [new SourceArtifact("WorkItem", item.Id.ToString(), item.Title)],
                    [item.Area, signal.Tag, .. item.Modules],
                    signal.Confidence));
            }

            // A high-risk item that also has related bugs gets two separate RiskSignal facts, one
            // from this check and one from the next.
            if (item.Risk.Equals("High", StringComparison.OrdinalIgnoreCase))
            {
                facts.Add(CreateFact(
                    project.Id,
                    "RiskSignal",
                    item.Area,
                    $"{item.Title} is a high-risk requirement touching {string.Join(", ", item.Modules)}.",
                    [new SourceArtifact("WorkItem", item.Id.ToString(), item.Title)],
                    [item.Area, "high-risk", .. item.Modules],
                    "High"));
            }

            if (item.RelatedBugs.Count > 0)
            {
                facts.Add(CreateFact(
                    project.Id,
                    "RiskSignal",
                    item.Title,
                    $"{item.Title} has {item.RelatedBugs.Count} related defect signal(s), indicating regression-sensitive scope.",
                    [new SourceArtifact("WorkItem", item.Id.ToString(), item.Title)],
                    [item.Area, "related-defects", .. item.Modules],
                    "High"));
            }
        }

        foreach (var bug in project.Bugs)
        {
            facts.Add(CreateFact(
                project.Id,
                "DefectPattern",
                bug.Module,
                bug.Module + " has historical defect evidence: " + bug.Title + ".",
                [new SourceArtifact("Bug", bug.Id.ToString(), bug.Title)],
                [bug.Module, bug.Severity, "bug"],
                bug.Severity.Equals("High", StringComparison.OrdinalIgnoreCase) ? "High" : "Medium"));
        }

        // Modules are grouped ignoring case, so "Billing" and "billing" form one cluster whose key
        // is the spelling of the first bug seen. Only modules with two or more bugs produce a
        // cluster. Any high-severity bug in the group makes the whole cluster High.
        foreach (var bugGroup in project.Bugs.GroupBy(bug => bug.Module, StringComparer.OrdinalIgnoreCase))
        {
            var moduleBugs = bugGroup.ToArray();
            if (moduleBugs.Length < 2)
            {
                continue;
            }

            facts.Add(CreateFact(
                project.Id,
                "DefectCluster",
                bugGroup.Key,
                $"{bugGroup.Key} has a repeated defect pattern across {moduleBugs.Length} bug(s): {string.Join("; ", moduleBugs.Select(bug => bug.Title))}.",
                moduleBugs.Select(bug => new SourceArtifact("Bug", bug.Id.ToString(), bug.Title)).ToArray(),
                [bugGroup.Key, "defect-cluster", .. moduleBugs.Select(bug => bug.Severity)],
                moduleBugs.Any(bug => bug.Severity.Equals("High", StringComparison.OrdinalIgnoreCase)) ? "High" : "Medium"));
        }

        foreach (var test in project.Tests)
        {
            // Confidence is inverted relative to automation: an automated test gives Medium,
            // anything else gives High.
            facts.Add(CreateFact(
                project.Id,
                "CoverageSignal",
                test.Title,
                $"{test.Title} has {test.Automation.ToLowerInvariant()} coverage and last run status {test.LastRun}.",
                [new SourceArtifact("TestCase", test.Id.ToString(), test.Title)],
                [test.Automation, test.LastRun, "test-coverage"],
                test.Automation.Equals("Automated", StringComparison.OrdinalIgnoreCase) ? "Medium" : "High"));

            // A test is flagged as a risk when it is not automated, or when its last run is "Not
            // Run" or "Failed". A passing manual test is therefore still flagged.
            if (!test.Automation.Equals("Automated", StringComparison.OrdinalIgnoreCase) ||
                test.LastRun.Equals("Not Run", StringComparison.OrdinalIgnoreCase) ||
                test.LastRun.Equals("Failed", StringComparison.OrdinalIgnoreCase))
            {
                facts.Add(CreateFact(
                    project.Id,
                    "RiskSignal",
                    test.Title,
                    $"{test.Title} is a testing risk because automation is {test.Automation} and last run is {test.LastRun}.",
                    [new SourceArtifact("TestCase", test.Id.ToString(), test.Title)],
                    [test.Automation, test.LastRun, "test-risk"],
                    "High"));
            }
        }

        // Modules come only from work items, so a module that appears only on bugs gets no summary
        // here.
        var modules = project.WorkItems.SelectMany(item => item.Modules).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var module in modules)
        {
            var moduleBugs = project.Bugs.Where(bug => bug.Module.Equals(module, StringComparison.OrdinalIgnoreCase)).ToArray();
            var moduleItems = project.WorkItems.Where(item => item.Modules.Contains(module, StringComparer.OrdinalIgnoreCase)).ToArray();

            if (moduleBugs.Length == 0 && moduleItems.Length == 0)
            {
                continue;
            }

            // Bug sources are listed before work-item sources.
            var moduleSources = moduleBugs
                .Select(bug => new SourceArtifact("Bug", bug.Id.ToString(), bug.Title))
                .Concat(moduleItems.Select(item => new SourceArtifact("WorkItem", item.Id.ToString(), item.Title)))
                .ToArray();

            facts.Add(CreateFact(
                project.Id,
                "ModuleSummary",
                module,
                $"{module} has {moduleItems.Length} active requirement signal(s) and {moduleBugs.Length} historical defect signal(s).",
                moduleSources,
                [module, "module-summary"],
                moduleBugs.Any(bug => bug.Severity.Equals("High", StringComparison.OrdinalIgnoreCase)) ? "High" : "Medium"));
        }

        return facts;
    }

    private static IReadOnlyList<KnowledgeSignal> ExtractAssumptionSignals(WorkItem workItem)
    {
        var signals = new List<KnowledgeSignal>();
        // Description and criteria are joined with ". " so that each criterion becomes its own
        // sentence after splitting. Example: description "Assume default region; TBD for EU" with
        // no criteria splits into "Assume default region" and "TBD for EU".
        var sentences = SplitRuleSentences(workItem.Description + ". " + string.Join(". ", workItem.AcceptanceCriteria))
            .Select(NormalizeWhitespace)
            .Where(sentence => sentence.Length > 0)
            .ToArray();

        foreach (var sentence in sentences)
        {
            // Matching is by substring, so terms also hit inside longer words; for example "limit"
            // matches "unlimited" and "edge" matches "knowledge".
            if (ContainsAny(sentence, ["assume", "assuming", "expected to", "default"]))
            {
                signals.Add(new KnowledgeSignal("Assumption", "Assumption for " + workItem.Title + ": " + sentence, "assumption", "Medium"));
            }

            if (sentence.Contains('?') || ContainsAny(sentence, ["tbd", "to be determined", "clarify", "unknown"]))
            {
                signals.Add(new KnowledgeSignal("OpenQuestion", "Open question for " + workItem.Title + ": " + sentence, "open-question", "High"));
            }

            if (ContainsAny(sentence, ["inactive", "expired", "terminated", "edge", "boundary", "exception", "override", "limit"]))
            {
                signals.Add(new KnowledgeSignal("EdgeCase", "Edge case for " + workItem.Title + ": " + sentence, "edge-case", workItem.Risk.Equals("High", StringComparison.OrdinalIgnoreCase) ? "High" : "Medium"));
            }
        }

        // A missing-criteria question is added even when no sentence matched any term.
        if (workItem.AcceptanceCriteria.Count == 0)
        {
            signals.Add(new KnowledgeSignal("OpenQuestion", "Open question for " + workItem.Title + ": acceptance criteria are missing and should be clarified.", "open-question", "High"));
        }

        // The same sentence can appear in both the description and the criteria, which would
        // produce identical signals. The case-insensitive key of kind plus statement keeps only
        // the first of these.
        return signals
            .DistinctBy(signal => signal.Kind + ":" + signal.Statement, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Only the description is split into sentences. Each acceptance criterion is kept whole, even
    /// if it contains several sentences, and then trimmed and filtered the same way. Example:
    /// "Users must log in; admins can skip" gives "Users must log in", which matches " must ",
    /// while the second part is dropped.
    /// </summary>
    private static IReadOnlyList<string> ExtractBusinessRules(WorkItem workItem)
    {
        var rules = SplitRuleSentences(workItem.Description)
            .Concat(workItem.AcceptanceCriteria)
            .Select(NormalizeWhitespace)
            .Where(sentence => sentence.Length > 0)
            .Where(ContainsRuleLanguage)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (rules.Length == 0)
        {
            // This fallback guarantees a non-empty result, so the caller always emits at least one
            // rule.
            return [workItem.Title + " must satisfy its acceptance criteria before it is considered ready for validation."];
        }

        return rules;
    }

    /// <summary>
    /// Splits on periods, semicolons and line breaks, and trims the pieces and drops empty ones. A
    /// decimal such as "1.5" is split into two pieces.
    /// </summary>
    private static IReadOnlyList<string> SplitRuleSentences(string value) =>
        value.Split(['.', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Sentences arrive trimmed, so a leading "must" has no space before it; the StartsWith checks
    /// cover that case. " required" also matches words like "requirement" when a space precedes
    /// them.
    /// </summary>
    private static bool ContainsRuleLanguage(string value)
    {
        var normalized = value.ToLowerInvariant();
        return normalized.Contains(" must ")
            || normalized.Contains(" shall ")
            || normalized.Contains(" required")
            || normalized.Contains(" only ")
            || normalized.StartsWith("must ", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("shall ", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("when ", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("if ", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsAny(string value, IReadOnlyList<string> terms) =>
        terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the space character counts as a separator, so runs of spaces collapse to one while tabs
    /// are left in place.
    /// </summary>
    private static string NormalizeWhitespace(string value) =>
        string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static KnowledgeFact CreateFact(
        string projectId,
        string kind,
        string subject,
        string statement,
        IReadOnlyList<SourceArtifact> sources,
        IReadOnlyList<string> tags,
        string confidence)
    {
        // The id is "kind-hash", for example "businessrule-123456". Facts with the same kind,
        // subject and statement, ignoring case, get the same id. In .NET Core, string hashing is
        // randomized per process, so ids match only within one run.
        var identity = $"{kind}:{subject}:{statement}".GetHashCode(StringComparison.OrdinalIgnoreCase);
        // Tags are de-duplicated ignoring case and keep the first spelling, so risk "High" and
        // severity "high" collapse into one tag. Each fact is stamped with the current UTC time
        // when it is created.
        return new KnowledgeFact(
            $"{kind.ToLowerInvariant()}-{Math.Abs(identity)}",
            projectId,
            kind,
            subject,
            statement,
            sources,
            tags.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            confidence,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// An intermediate result from ExtractAssumptionSignals. Tag becomes a fact tag, and Kind and
    /// Confidence are copied onto the fact.
    /// </summary>
    private sealed record KnowledgeSignal(string Kind, string Statement, string Tag, string Confidence);
}
