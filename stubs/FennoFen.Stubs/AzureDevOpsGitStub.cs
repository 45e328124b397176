// Stand-in for the Azure DevOps Git calls (repository, recursive item list, one item's content).
// Each repository is the folder of that name under the folder that the AzureDevOpsGitRoot setting
// names.
namespace FennoFen.Stubs;

public static class AzureDevOpsGitEndpoints
{
    public static void MapAzureDevOpsGit(this WebApplication app)
    {
        var root = Path.GetFullPath(app.Configuration["AzureDevOpsGitRoot"] ?? Path.Combine(Path.GetTempPath(), "fennofen-ado-git"));
        string? Folder(string repository) =>
            Path.GetFullPath(Path.Combine(root, repository)) is var folder && folder.StartsWith(root, StringComparison.Ordinal) && Directory.Exists(folder) ? folder : null;

        var git = app.MapGroup("/{organization}/{project}/_apis/git/repositories/{repository}");
        git.MapGet("", (string project, string repository) => Folder(repository) is null
            ? Results.NotFound()
            : Results.Ok(new { id = repository, name = repository, defaultBranch = "refs/heads/main", project = new { name = project } }));
        git.MapGet("/items", (string repository, string? path) =>
        {
            if (Folder(repository) is not { } folder)
            {
                return Results.NotFound();
            }

            if (!string.IsNullOrEmpty(path))
            {
                var file = Path.GetFullPath(Path.Combine(folder, path.TrimStart('/')));
                return file.StartsWith(folder, StringComparison.Ordinal) && File.Exists(file)
                    ? Results.Ok(new { path, isFolder = false, content = File.ReadAllText(file) })
                    : Results.NotFound();
            }

            var items = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(folder, file).Replace('\\', '/'))
                .Where(relative => !relative.StartsWith(".git/", StringComparison.Ordinal))
                .Select(relative => (object)new { path = "/" + relative, isFolder = false, size = new FileInfo(Path.Combine(folder, relative)).Length })
                .Prepend(new { path = "/", isFolder = true })
                .ToArray();
            return Results.Ok(new { count = items.Length, value = items });
        });
    }
}
