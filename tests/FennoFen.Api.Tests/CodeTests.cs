/*
 * Exercises the API's code-repository features end to end: registering local and Azure DevOps Git
 * repositories, listing their files, parsing them into code entities, extracting facts, linking
 * them to work items and using them when answering questions. PrepareAsync runs once per test run
 * through a cached static task. It seeds a user story, onboards the Azure DevOps project, writes a
 * small C# solution under the fixture's GitRoot, commits it with the git command-line tool, then
 * registers and parses it. Write, Commit and Git build the repositories, and Git fails the calling
 * test on any non-zero exit code.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using FennoFen.Api.Models;

namespace FennoFen.Api.Tests;

[Collection("api")]
public sealed class CodeTests(ApiFixture fixture)
{
    private const string Project = "/api/projects/code-project";
    /// <summary>
    /// Static so the setup runs once even though xUnit creates a new class instance for each test.
    /// The first caller stores the task and later callers await the same one, so all three tests
    /// see the same seeded story and repository.
    /// </summary>
    private static Task<(HttpClient Owner, string Folder, Guid Repository, int Story)>? _prepared;

    private Task<(HttpClient Owner, string Folder, Guid Repository, int Story)> Prepared() => _prepared ??= PrepareAsync();

    private async Task<(HttpClient, string, Guid, int)> PrepareAsync()
    {
        // The description mentions SickLeaveController, the controller written below. The link
        // test later expects a supports-work-item link to this story.
        var story = await fixture.SeedWorkItem("org-code", "Code Project", "User Story", "Submit a sick leave claim",
            new Dictionary<string, object> { ["System.Description"] = "The SickLeaveController accepts a claim and reports its status." });
        var owner = await fixture.SignedIn("ada-code");
        (await owner.PostAsJsonAsync("/api/onboarding/azure-devops", new AzureDevOpsOnboardingRequest("https://dev.azure.com/org-code/Code%20Project", "pat"))).EnsureSuccessStatusCode();

        // The folder sits under GitRoot, which is both the API's CodeRepositories:LocalRoot and
        // the folder the stub serves as Azure DevOps repositories. claims-code can therefore be
        // registered by local path here and by its _git/claims-code URL in the tests.
        var folder = Path.Combine(fixture.GitRoot, "claims-code");
        // Five files are written: a solution, a project with one package reference, a controller,
        // a Program with one minimal GET endpoint, and a test class. The file count of 5 asserted
        // later comes from these.
        Write(folder, "Claims.sln", "Microsoft Visual Studio Solution File, Format Version 12.00");
        Write(folder, "src/Claims.Api/Claims.Api.csproj", "<Project Sdk=\"Microsoft.NET.Sdk.Web\">\n  <ItemGroup>\n    <PackageReference Include=\"Npgsql\" Version=\"7.0.7\" />\n  </ItemGroup>\n</Project>\n");
        Write(folder, "src/Claims.Api/SickLeaveController.cs", """
            namespace Claims.Api;

            [ApiController]
            public sealed class SickLeaveController : ControllerBase
            {
                [HttpPost]
                public IActionResult SubmitClaim(SickLeaveClaim claim)
                {
                    return Ok(claim);
                }
            }
            """);
        Write(folder, "src/Claims.Api/Program.cs", "var app = WebApplication.Create(args);\napp.MapGet(\"/api/sick-leave/status\", () => \"submitted\");\napp.Run();\n");
        Write(folder, "tests/Claims.Tests/SickLeaveTests.cs", """
            namespace Claims.Tests;

            public sealed class SickLeaveTests
            {
                [Fact]
                public void SubmitClaimKeepsTheStatus()
                {
                }
            }
            """);
        // "git init -q -b main" creates the repository with main as its branch, and Commit then
        // stages and commits all five files in one commit.
        Commit(folder, "init", "-q", "-b", "main");

        // Registers the folder as a local git source, then parses it. Only the parse status is
        // checked.
        var inventory = await (await owner.PostAsJsonAsync($"{Project}/code-repositories", new CodeRepositoryOnboardingRequest("git", folder))).Content.ReadFromJsonAsync<CodeRepositoryInventoryResult>();
        (await owner.PostAsJsonAsync($"{Project}/code-repositories/{inventory!.RepositoryId}/parse", new CodeRepositoryParseRequest())).EnsureSuccessStatusCode();
        return (owner, folder, inventory.RepositoryId, story);
    }

    [Fact]
    public async Task LocalAndAzureDevOpsRepositoriesAreInventoried()
    {
        var (owner, folder, repository, _) = await Prepared();

        // Registers the same claims-code folder again, this time through the Azure DevOps Git URL
        // the stub serves. The test expects 5 files and default branch main, matching the local
        // copy.
        var azure = await (await owner.PostAsJsonAsync($"{Project}/code-repositories",
            new CodeRepositoryOnboardingRequest("azure-devops-git", "https://dev.azure.com/org-code/Code%20Project/_git/claims-code", "pat")))
            .Content.ReadFromJsonAsync<CodeRepositoryInventoryResult>();
        var repositories = await owner.GetFromJsonAsync<CodeRepositoryRegistration[]>($"{Project}/code-repositories");
        var files = await owner.GetFromJsonAsync<CodeFileInventoryItem[]>($"{Project}/code-repositories/{repository}/files");
        // Each rejected registration tests one rule: an unknown source type, a folder that is not
        // a Git repository, and a valid repository reached by a path whose ".." leaves GitRoot.
        // All three are expected to return 400.
        var unknownSource = await owner.PostAsJsonAsync($"{Project}/code-repositories", new CodeRepositoryOnboardingRequest("svn", folder));
        var notGit = await owner.PostAsJsonAsync($"{Project}/code-repositories", new CodeRepositoryOnboardingRequest("git", Directory.CreateTempSubdirectory().FullName));
        var outside = Directory.CreateTempSubdirectory().FullName;
        Write(outside, "Claims.cs", "class Claims {}");
        Commit(outside, "init", "-q", "-b", "main");
        // Path.Combine keeps ".." literally, so the path resolves to the sibling temp folder
        // outside GitRoot.
        var outsideRoot = await owner.PostAsJsonAsync($"{Project}/code-repositories", new CodeRepositoryOnboardingRequest("git", Path.Combine(fixture.GitRoot, "..", Path.GetFileName(outside))));
        // Builds a repository where main holds only Claims.cs. The first Commit creates main with
        // one file. The second creates feature from main and commits the still-untracked
        // Refunds.cs there. The final checkout switches the working tree back to main, so
        // Refunds.cs is no longer on disk.
        var branched = Path.Combine(fixture.GitRoot, "claims-branch");
        Write(branched, "src/Claims.cs", "class Claims {}");
        Commit(branched, "init", "-q", "-b", "main");
        Write(branched, "src/Refunds.cs", "class Refunds {}");
        Commit(branched, "checkout", "-q", "-b", "feature");
        Git(branched, "checkout", "-q", "main");
        // Registering with Branch feature must read that branch's committed tree rather than the
        // checked-out main. The test therefore expects 2 files, Refunds.cs among them, although
        // only Claims.cs is on disk.
        var feature = await (await owner.PostAsJsonAsync($"{Project}/code-repositories", new CodeRepositoryOnboardingRequest("git", branched, Branch: "feature")))
            .Content.ReadFromJsonAsync<CodeRepositoryInventoryResult>();
        var parsedFeature = await (await owner.PostAsJsonAsync($"{Project}/code-repositories/{feature!.RepositoryId}/parse", new CodeRepositoryParseRequest()))
            .Content.ReadFromJsonAsync<CodeRepositoryParseResult>();

        Assert.Equal((5, "main"), (azure!.FileCount, azure.DefaultBranch));
        // The list is read before the feature repository is registered, and Order sorts the source
        // types so registration order does not matter.
        Assert.Equal(["azure-devops-git", "git"], repositories!.Select(item => item.SourceType).Order());
        Assert.Equal(5, files!.Length);
        Assert.Contains(files, file => file.FilePath == "tests/Claims.Tests/SickLeaveTests.cs" && file.IsTestFile && file.Language == "C#");
        Assert.Equal(HttpStatusCode.BadRequest, unknownSource.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, notGit.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, outsideRoot.StatusCode);
        // The inventory is expected to report the requested branch as DefaultBranch, and both
        // files are expected to be listed and parsed.
        Assert.Equal((2, "feature", 2), (feature.FileCount, feature.DefaultBranch, parsedFeature!.ParsedFileCount));
        Assert.Contains(feature.SampleFiles, file => file.FilePath == "src/Refunds.cs");
    }

    [Fact]
    public async Task RepositoriesAreParsedIntoCodeEntities()
    {
        var (owner, _, _, _) = await Prepared();
        var azure = await (await owner.PostAsJsonAsync($"{Project}/code-repositories",
            new CodeRepositoryOnboardingRequest("azure-devops-git", "https://dev.azure.com/org-code/Code%20Project/_git/claims-code", "pat")))
            .Content.ReadFromJsonAsync<CodeRepositoryInventoryResult>();

        // Parsing an Azure DevOps repository is given the personal access token. The same call
        // without one is expected to return 400, as the last assertion checks.
        var parsed = await (await owner.PostAsJsonAsync($"{Project}/code-repositories/{azure!.RepositoryId}/parse", new CodeRepositoryParseRequest("pat"))).Content.ReadFromJsonAsync<CodeRepositoryParseResult>();
        var withoutToken = await owner.PostAsJsonAsync($"{Project}/code-repositories/{azure.RepositoryId}/parse", new CodeRepositoryParseRequest());
        // Keys combine entity type and fully qualified name, for example "Method
        // Claims.Api.SickLeaveController.SubmitClaim". ToDictionary throws on a duplicate key, so
        // the sample must not repeat a type and name pair.
        var entities = parsed!.SampleEntities.ToDictionary(entity => entity.EntityType + " " + entity.FullyQualifiedName);

        // The 7 entities are the solution, the project, its Npgsql package reference, the
        // controller, SubmitClaim, the GET endpoint and the test method, each looked up by key
        // below.
        Assert.Equal((5, 7), (parsed.ParsedFileCount, parsed.EntityCount));
        Assert.Equal((4, 11), (entities["Controller Claims.Api.SickLeaveController"].StartLine, entities["Controller Claims.Api.SickLeaveController"].EndLine));
        Assert.Equal((7, 10), (entities["Method Claims.Api.SickLeaveController.SubmitClaim"].StartLine, entities["Method Claims.Api.SickLeaveController.SubmitClaim"].EndLine));
        Assert.Equal("/api/sick-leave/status", entities["MinimalApiEndpoint GET /api/sick-leave/status"].Metadata["route"]);
        Assert.True(entities.ContainsKey("TestMethod Claims.Tests.SickLeaveTests.SubmitClaimKeepsTheStatus"));
        Assert.Equal("Microsoft.NET.Sdk.Web", entities["Project src/Claims.Api/Claims.Api.csproj"].Metadata["sdk"]);
        // The package reference key uses the project name without folder or extension, while the
        // Project key uses the full relative path of the .csproj.
        Assert.Equal("7.0.7", entities["PackageReference Claims.Api/Npgsql"].Metadata["version"]);
        Assert.True(entities.ContainsKey("Solution Claims.sln"));
        Assert.Equal(HttpStatusCode.BadRequest, withoutToken.StatusCode);
    }

    [Fact]
    public async Task CodeFactsAreExtractedLinkedToWorkItemsAndFoundByCodeAwareQuestions()
    {
        var (owner, _, repository, story) = await Prepared();

        // Posts with no body. The test expects one fact per parsed entity, 7 of each.
        var extraction = await (await owner.PostAsync($"{Project}/code-repositories/{repository}/facts", null)).Content.ReadFromJsonAsync<CodeFactExtractionResult>();
        var facts = await owner.GetFromJsonAsync<CodeFact[]>($"{Project}/code-repositories/{repository}/facts");
        var built = await (await owner.PostAsync($"{Project}/code-repositories/{repository}/links", null)).Content.ReadFromJsonAsync<CodeArtifactLinkBuildResult>();
        var links = await owner.GetFromJsonAsync<CodeArtifactLink[]>($"{Project}/code-repositories/{repository}/links");
        // The artifacts-plus-code scope admits code facts into retrieval. At least one retrieved
        // fact's kind must start with "Code:".
        var answer = await (await owner.PostAsJsonAsync($"{Project}/ask", new AskFennoFenRequest("Which controller handles the sick leave claim?", ProjectContextScope: "artifacts-plus-code")))
            .Content.ReadFromJsonAsync<AskFennoFenResponse>();

        Assert.Equal((7, 7), (extraction!.EntityCount, extraction.FactCount));
        Assert.Contains(facts!, fact => fact.Statement == "Controller Claims.Api.SickLeaveController handles API behavior for SickLeave.");
        Assert.True(built!.LinkCount > 0);
        // TargetArtifactId is a string, so the story id is compared as text.
        Assert.Contains(links!, link => link.TargetArtifactId == story.ToString() && link.RelationshipType == "supports-work-item");
        Assert.Contains(answer!.RetrievedFacts, fact => fact.Fact.Kind.StartsWith("Code:", StringComparison.Ordinal));
    }

    /// <summary>
    /// Creates any missing parent directories so nested paths can be written in one call. An
    /// existing file is overwritten.
    /// </summary>
    private static void Write(string folder, string path, string text)
    {
        var file = Path.Combine(folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    /// <summary>Runs the git command given, then commits every file of the folder.</summary>
    private static void Commit(string folder, params string[] arguments)
    {
        Git(folder, arguments);
        Git(folder, "add", "-A");
        // The author identity is passed per command with -c, so committing does not depend on the
        // machine's git configuration.
        Git(folder, "-c", "user.name=Ada", "-c", "user.email=ada@contoso.com", "commit", "-q", "-m", "Claims code");
    }

    private static void Git(string folder, params string[] arguments)
    {
        // Runs in the repository folder. ArgumentList passes each argument separately, so values
        // with spaces need no quoting.
        var start = new ProcessStartInfo("git") { WorkingDirectory = folder };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        process.WaitForExit();
        // Assert throws on a non-zero exit, so a failed git step stops the test at that point.
        Assert.Equal(0, process.ExitCode);
    }
}
