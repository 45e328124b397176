/*
 * Records a code repository and its file list in a project's own database schema, then reads them
 * back. OnboardAsync resolves the project, normalizes the source type, and builds an inventory in
 * one of two ways: from the Azure DevOps REST API, or by running git against a local repository
 * under the configured root. It then drops generated files, caps the count, upserts the repository
 * row and replaces that repository's file rows. Every SQL statement gets its schema by replacing
 * the {schema} text with a quoted name, while values go in as parameters. BuildFileItem derives
 * the extension, language, test flag and generated flag from the path alone.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using FennoFen.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace FennoFen.Api.Services;

public sealed class CodeRepositoryInventoryService
{
    /// <summary>
    /// Web defaults give camelCase property names; these options serve only to turn repository
    /// metadata into the jsonb column.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly NpgsqlDataSource _dataSource;
    private readonly ProjectContextStore _projectStore;
    /// <summary>
    /// When this is null or blank, the "git" source type cannot be used, because
    /// BuildGitInventoryAsync rejects every path.
    /// </summary>
    private readonly string? _localRepositoryRoot;

    public CodeRepositoryInventoryService(HttpClient httpClient, NpgsqlDataSource dataSource, ProjectContextStore projectStore, IConfiguration configuration)
    {
        _http = httpClient;
        _dataSource = dataSource;
        _projectStore = projectStore;
        _localRepositoryRoot = configuration["CodeRepositories:LocalRoot"];
    }

    /// <summary>
    /// Returns null only when the project is unknown. An unsupported source type, an HTTP failure,
    /// a git failure or a path outside the local root throws instead.
    /// </summary>
    public async Task<CodeRepositoryInventoryResult?> OnboardAsync(
        string projectId,
        CodeRepositoryOnboardingRequest request,
        CancellationToken cancellationToken)
    {
        var project = _projectStore.GetProject(projectId);
        if (project is null)
        {
            return null;
        }

        // The schema name is quoted here because it is spliced into SQL text rather than passed as
        // a parameter.
        var schema = ProjectSchemaNames.Quote(project.ContextSchema);
        var sourceType = NormalizeSourceType(request.SourceType);
        var inventory = sourceType switch
        {
            "azure-devops-git" => await BuildAzureDevOpsInventoryAsync(request, cancellationToken),
            "git" => await BuildGitInventoryAsync(request, cancellationToken),
            _ => throw new InvalidOperationException("SourceType must be 'azure-devops-git' or 'git'.")
        };

        // Generated files are removed before the cap, so the cap counts only kept files. MaxFiles
        // is clamped: 0 becomes 1 and 100000 becomes 25000. The files kept are the first ones in
        // the order the source listed them.
        var files = inventory.Files
            .Where(file => !file.IsGenerated)
            .Take(Math.Clamp(request.MaxFiles, 1, 25000))
            .ToArray();

        // The repository must be saved first, because its id is the key for the file rows. Since
        // sourceType is already normalized, "ado" and "azure-devops" requests for the same URL
        // land on the same row.
        var repositoryId = UpsertRepository(
            schema,
            projectId,
            sourceType,
            request.RepositoryUrl,
            inventory.RepositoryName,
            inventory.DefaultBranch,
            inventory.CurrentCommit,
            inventory.Metadata);

        ReplaceFileInventory(schema, projectId, repositoryId, files);

        // FileCount reflects the capped, stored list, and SampleFiles holds at most its first 20
        // entries.
        return new CodeRepositoryInventoryResult(
            ProjectId: projectId,
            RepositoryId: repositoryId,
            SourceType: sourceType,
            RepositoryUrl: request.RepositoryUrl,
            RepositoryName: inventory.RepositoryName,
            DefaultBranch: inventory.DefaultBranch,
            CurrentCommit: inventory.CurrentCommit,
            FileCount: files.Length,
            SampleFiles: files.Take(20).ToArray());
    }

    /// <summary>
    /// Lists a project's saved repositories, most recently indexed first, with ties broken by name.
    /// </summary>
    public IReadOnlyList<CodeRepositoryRegistration> GetRepositories(string projectId)
    {
        var schema = _projectStore.GetRequiredQuotedContextSchema(projectId);
        const string sql = """
SELECT id, project_id, source_type, repository_url, repository_name, default_branch, current_commit, indexed_at
FROM {schema}.code_repositories
WHERE project_id = @project_id
ORDER BY indexed_at DESC, repository_name
""";

        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(sql.Replace("{schema}", schema, StringComparison.Ordinal), connection);
        command.Parameters.AddWithValue("project_id", projectId);
        using var reader = command.ExecuteReader();

        var repositories = new List<CodeRepositoryRegistration>();
        while (reader.Read())
        {
            // Branch and commit can be NULL: Azure DevOps inventories never store a commit, and a
            // repository may report no default branch.
            repositories.Add(new CodeRepositoryRegistration(
                reader.GetGuid(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.GetFieldValue<DateTimeOffset>(7)));
        }

        return repositories;
    }

    /// <summary>
    /// The limit is clamped to 1..10000, so 0 still returns one row. Rows come back sorted by path,
    /// not in their original source order.
    /// </summary>
    public IReadOnlyList<CodeFileInventoryItem> GetFileInventory(string projectId, Guid repositoryId, int limit = 500)
    {
        var schema = _projectStore.GetRequiredQuotedContextSchema(projectId);
        const string sql = """
SELECT file_path, file_extension, language, size_bytes, is_test_file, is_generated, inventory_source
FROM {schema}.code_file_inventory
WHERE project_id = @project_id
  AND repository_id = @repository_id
ORDER BY file_path
LIMIT @limit
""";

        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(sql.Replace("{schema}", schema, StringComparison.Ordinal), connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("repository_id", repositoryId);
        command.Parameters.AddWithValue("limit", Math.Clamp(limit, 1, 10000));
        using var reader = command.ExecuteReader();

        var files = new List<CodeFileInventoryItem>();
        while (reader.Read())
        {
            files.Add(ReadFile(reader));
        }

        return files;
    }

    /// <summary>
    /// Makes two REST calls: one for repository metadata, to learn the default branch, and one for
    /// the full recursive item listing at that branch.
    /// </summary>
    private async Task<RepositoryInventory> BuildAzureDevOpsInventoryAsync(CodeRepositoryOnboardingRequest request, CancellationToken cancellationToken)
    {
        var repositoryUrl = AzureDevOpsRepositoryUrl.Parse(request.RepositoryUrl);
        // Basic authentication with an empty user name: the token becomes the password in ":token"
        // before Base64 encoding.
        var authorization = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($":{request.PersonalAccessToken}"));
        // The header is set on the client's defaults, so both GET requests below carry it.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authorization);

        var repositoryMetadataUrl = $"{repositoryUrl.BaseUrl}/{Uri.EscapeDataString(repositoryUrl.ProjectName)}/_apis/git/repositories/{Uri.EscapeDataString(repositoryUrl.RepositoryName)}?api-version=7.1";
        using var repositoryResponse = await _http.GetAsync(repositoryMetadataUrl, cancellationToken);
        repositoryResponse.EnsureSuccessStatusCode();
        using var repositoryDocument = JsonDocument.Parse(await repositoryResponse.Content.ReadAsStringAsync(cancellationToken));
        var repositoryRoot = repositoryDocument.RootElement;
        // An explicit request branch wins. Otherwise the API's defaultBranch is used with its
        // prefix trimmed, so "refs/heads/main" becomes "main".
        var defaultBranch = request.Branch ?? (repositoryRoot.TryGetProperty("defaultBranch", out var branchElement) ? TrimRef(branchElement.GetString()) : null);

        var treeUrl = $"{repositoryUrl.BaseUrl}/{Uri.EscapeDataString(repositoryUrl.ProjectName)}/_apis/git/repositories/{Uri.EscapeDataString(repositoryUrl.RepositoryName)}/items?recursionLevel=Full&includeContentMetadata=true&api-version=7.1";
        // With no branch at all, no version descriptor is sent, and the server lists its own
        // default version.
        if (!string.IsNullOrWhiteSpace(defaultBranch))
        {
            treeUrl += $"&versionDescriptor.version={Uri.EscapeDataString(defaultBranch)}&versionDescriptor.versionType=branch";
        }

        using var itemsResponse = await _http.GetAsync(treeUrl, cancellationToken);
        itemsResponse.EnsureSuccessStatusCode();
        using var itemsDocument = JsonDocument.Parse(await itemsResponse.Content.ReadAsStringAsync(cancellationToken));
        // Folders are skipped. An item without an isFolder property is treated as a file.
        var items = itemsDocument.RootElement.GetProperty("value")
            .EnumerateArray()
            .Where(item => !item.TryGetProperty("isFolder", out var isFolder) || !isFolder.GetBoolean())
            .Select(item =>
            {
                // The leading slash is removed so paths match git's relative form: "/src/App.cs"
                // becomes "src/App.cs".
                var path = item.GetProperty("path").GetString()?.TrimStart('/') ?? "";
                // Size becomes null when the property is missing or not a 64-bit integer.
                long? size = item.TryGetProperty("size", out var sizeElement) && sizeElement.TryGetInt64(out var parsedSize)
                    ? parsedSize
                    : null;
                return BuildFileItem(path, size, inventorySource: "azure-devops-git");
            })
            .ToArray();

        // This API path never resolves a commit, so CurrentCommit stays null for Azure DevOps
        // repositories.
        return new RepositoryInventory(
            RepositoryName: repositoryUrl.RepositoryName,
            DefaultBranch: defaultBranch,
            CurrentCommit: null,
            Files: items,
            Metadata: new
            {
                organization = repositoryUrl.Organization,
                project = repositoryUrl.ProjectName,
                repositoryName = repositoryUrl.RepositoryName
            });
    }

    private async Task<RepositoryInventory> BuildGitInventoryAsync(CodeRepositoryOnboardingRequest request, CancellationToken cancellationToken)
    {
        // Only a repository inside the folder set by CodeRepositories:LocalRoot is read.
        var root = string.IsNullOrWhiteSpace(_localRepositoryRoot) ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(_localRepositoryRoot)) + Path.DirectorySeparatorChar;
        // The root ends with a separator, so a root of "/srv/repos/" does not accept
        // "/srv/repos2/x". The comparison is ordinal and case-sensitive.
        if (root is null || !Path.GetFullPath(request.RepositoryUrl).StartsWith(root, StringComparison.Ordinal) || !Directory.Exists(request.RepositoryUrl))
        {
            throw new InvalidOperationException("Generic git source inventory currently requires a local repository path inside the folder set by CodeRepositories:LocalRoot.");
        }

        // Files, sizes and commit all come from the branch that is stored, checked out or not.
        var branch = request.Branch ?? (await RunGitAsync(request.RepositoryUrl, ["rev-parse", "--abbrev-ref", "HEAD"], cancellationToken)).Trim();
        // The suffix ^{commit} resolves a tag or branch to its commit. --verify makes git fail
        // unless exactly one object is named, which RunGitAsync turns into an exception.
        // --end-of-options stops a branch name that starts with "-" from being read as an option.
        var commit = (await RunGitAsync(request.RepositoryUrl, ["rev-parse", "--verify", "--end-of-options", $"{branch}^{{commit}}"], cancellationToken)).Trim();
        // -r recurses into subtrees, -l adds object sizes, and -z separates entries with NUL and
        // leaves paths unquoted. This lets paths containing spaces or tabs survive the split
        // below.
        var fileList = await RunGitAsync(request.RepositoryUrl, ["ls-tree", "-r", "-l", "-z", commit], cancellationToken);
        var files = fileList.Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Select(entry =>
            {
                // Each entry is "<mode> <type> <object> <size>\t<path>".
                var tab = entry.IndexOf('\t');
                // The size is the last space-separated field before the tab, and the field is
                // padded, hence RemoveEmptyEntries. For example, "100644 blob <object>
                // 1204\tsrc/App.cs" gives 1204 and "src/App.cs". Git prints "-" as the size of
                // non-blob entries, which gives null here.
                long? size = long.TryParse(entry[..tab].Split(' ', StringSplitOptions.RemoveEmptyEntries)[^1], out var parsedSize) ? parsedSize : null;
                return BuildFileItem(entry[(tab + 1)..], size, "git");
            })
            .ToArray();

        // The repository name is simply the last folder of the local path.
        return new RepositoryInventory(
            RepositoryName: new DirectoryInfo(request.RepositoryUrl).Name,
            DefaultBranch: branch,
            CurrentCommit: commit,
            Files: files,
            Metadata: new { localPath = request.RepositoryUrl });
    }

    /// <summary>
    /// Inserts or updates the single row keyed by project, source type and URL, and returns its id
    /// on both paths through RETURNING. An update also moves indexed_at to now, which changes the
    /// order in GetRepositories.
    /// </summary>
    private Guid UpsertRepository(
        string schema,
        string projectId,
        string sourceType,
        string repositoryUrl,
        string repositoryName,
        string? defaultBranch,
        string? currentCommit,
        object metadata)
    {
        const string sql = """
INSERT INTO {schema}.code_repositories
    (project_id, source_type, repository_url, repository_name, default_branch, current_commit, metadata)
VALUES
    (@project_id, @source_type, @repository_url, @repository_name, @default_branch, @current_commit, @metadata)
ON CONFLICT (project_id, source_type, repository_url) DO UPDATE
SET repository_name = EXCLUDED.repository_name,
    default_branch = EXCLUDED.default_branch,
    current_commit = EXCLUDED.current_commit,
    metadata = EXCLUDED.metadata,
    indexed_at = now()
RETURNING id
""";

        using var connection = _dataSource.OpenConnection();
        using var command = new NpgsqlCommand(sql.Replace("{schema}", schema, StringComparison.Ordinal), connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("source_type", sourceType);
        command.Parameters.AddWithValue("repository_url", repositoryUrl);
        command.Parameters.AddWithValue("repository_name", repositoryName);
        // Nullable text values are typed explicitly so that DBNull is sent as a text NULL.
        command.Parameters.Add("default_branch", NpgsqlDbType.Text).Value = defaultBranch ?? (object)DBNull.Value;
        command.Parameters.Add("current_commit", NpgsqlDbType.Text).Value = currentCommit ?? (object)DBNull.Value;
        // Metadata is serialized to JSON text and sent with the jsonb type.
        command.Parameters.Add("metadata", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(metadata, JsonOptions);
        // ExecuteScalar yields the RETURNING id. A null result means no row came back, which is
        // reported as a failed save.
        var value = command.ExecuteScalar();
        if (value is Guid id)
        {
            return id;
        }

        if (value is null)
        {
            throw new InvalidOperationException("Code repository was not saved.");
        }

        return (Guid)value;
    }

    /// <summary>
    /// Deletes every file row of the repository, then inserts the new list one row at a time on the
    /// same connection. Files that have disappeared from the source are therefore removed. The ON
    /// CONFLICT clause lets a path listed twice keep its later values instead of failing.
    /// </summary>
    private void ReplaceFileInventory(
        string schema,
        string projectId,
        Guid repositoryId,
        IReadOnlyList<CodeFileInventoryItem> files)
    {
        const string deleteSql = "DELETE FROM {schema}.code_file_inventory WHERE repository_id = @repository_id";
        const string insertSql = """
INSERT INTO {schema}.code_file_inventory
    (project_id, repository_id, file_path, file_extension, language, size_bytes, is_test_file, is_generated, inventory_source)
VALUES
    (@project_id, @repository_id, @file_path, @file_extension, @language, @size_bytes, @is_test_file, @is_generated, @inventory_source)
ON CONFLICT (repository_id, file_path) DO UPDATE
SET file_extension = EXCLUDED.file_extension,
    language = EXCLUDED.language,
    size_bytes = EXCLUDED.size_bytes,
    is_test_file = EXCLUDED.is_test_file,
    is_generated = EXCLUDED.is_generated,
    inventory_source = EXCLUDED.inventory_source,
    indexed_at = now()
""";

        using var connection = _dataSource.OpenConnection();

        // The delete must run before the inserts, or the newly written rows would be removed with
        // the old ones.
        using (var delete = new NpgsqlCommand(deleteSql.Replace("{schema}", schema, StringComparison.Ordinal), connection))
        {
            delete.Parameters.AddWithValue("repository_id", repositoryId);
            delete.ExecuteNonQuery();
        }

        foreach (var file in files)
        {
            // A new command is built for each file, so every row costs one round trip.
            using var command = new NpgsqlCommand(insertSql.Replace("{schema}", schema, StringComparison.Ordinal), connection);
            command.Parameters.AddWithValue("project_id", projectId);
            command.Parameters.AddWithValue("repository_id", repositoryId);
            command.Parameters.AddWithValue("file_path", file.FilePath);
            command.Parameters.Add("file_extension", NpgsqlDbType.Text).Value = file.FileExtension ?? (object)DBNull.Value;
            command.Parameters.Add("language", NpgsqlDbType.Text).Value = file.Language ?? (object)DBNull.Value;
            command.Parameters.Add("size_bytes", NpgsqlDbType.Bigint).Value = file.SizeBytes ?? (object)DBNull.Value;
            command.Parameters.AddWithValue("is_test_file", file.IsTestFile);
            command.Parameters.AddWithValue("is_generated", file.IsGenerated);
            command.Parameters.AddWithValue("inventory_source", file.InventorySource);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The extension is lower-cased before lookup. "Src/App.CS" gives ".cs" and "C#". A path with
    /// no extension gives null for both. ".gitignore" keeps ".gitignore" as its extension but gets
    /// no language.
    /// </summary>
    public static CodeFileInventoryItem BuildFileItem(string filePath, long? sizeBytes, string inventorySource)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return new CodeFileInventoryItem(
            FilePath: filePath,
            FileExtension: string.IsNullOrWhiteSpace(extension) ? null : extension,
            Language: LanguageFromExtension(extension),
            SizeBytes: sizeBytes,
            IsTestFile: IsTestFile(filePath),
            IsGenerated: IsGeneratedFile(filePath),
            InventorySource: inventorySource);
    }

    /// <summary>
    /// Column positions must match the SELECT list in GetFileInventory.
    /// </summary>
    private static CodeFileInventoryItem ReadFile(NpgsqlDataReader reader)
    {
        return new CodeFileInventoryItem(
            FilePath: reader.GetString(0),
            FileExtension: reader.IsDBNull(1) ? null : reader.GetString(1),
            Language: reader.IsDBNull(2) ? null : reader.GetString(2),
            SizeBytes: reader.IsDBNull(3) ? null : reader.GetInt64(3),
            IsTestFile: reader.GetBoolean(4),
            IsGenerated: reader.GetBoolean(5),
            InventorySource: reader.GetString(6));
    }

    /// <summary>
    /// Trims and lower-cases the input, so " ADO " becomes "azure-devops-git". "github" maps to
    /// "git", which still requires a local path. Unknown values pass through unchanged, and
    /// OnboardAsync then rejects them.
    /// </summary>
    private static string NormalizeSourceType(string sourceType)
    {
        var normalized = sourceType.Trim().ToLowerInvariant();
        return normalized switch
        {
            "azuredevops" or "azure-devops" or "azure-devops-git" or "ado" => "azure-devops-git",
            "git" or "local-git" or "github" => "git",
            _ => normalized
        };
    }

    /// <summary>
    /// Expects the lower-case extension with its dot. Any extension not listed, or an empty one,
    /// gives null.
    /// </summary>
    private static string? LanguageFromExtension(string extension)
    {
        return extension switch
        {
            ".cs" => "C#",
            ".csproj" or ".sln" => ".NET",
            ".js" or ".mjs" or ".cjs" => "JavaScript",
            ".ts" or ".tsx" => "TypeScript",
            ".json" => "JSON",
            ".sql" => "SQL",
            ".yml" or ".yaml" => "YAML",
            ".md" => "Markdown",
            ".html" => "HTML",
            ".css" => "CSS",
            _ => null
        };
    }

    /// <summary>
    /// The separator branch ignores case, but the PascalCase branch is case-sensitive, so
    /// "Latest.cs" is not a test file. Because a following capital letter counts, "TestHelpers.cs"
    /// and "TestData/x.json" are treated as test files.
    /// </summary>
    private static bool IsTestFile(string filePath)
    {
        // A test or spec word of its own ("tests/", "claim.spec.ts", "test_claim.py") or a
        // PascalCase suffix ("ClaimTests.cs"), so words such as "latest" or "special" don't count.
        return Regex.IsMatch(filePath, "(?i:(^|[/._-])(tests?|specs?)([/._-]|$))|(Tests?|Specs?)([A-Z/._-]|$)");
    }

    /// <summary>
    /// A leading "/" is added and backslashes are normalized, so "bin\Debug\app.dll" becomes
    /// "/bin/Debug/app.dll" and matches "/bin/". Matching is case-insensitive. Build outputs,
    /// dependencies, git internals, binaries and .generated.cs files all count.
    /// </summary>
    private static bool IsGeneratedFile(string filePath)
    {
        var normalized = "/" + filePath.Replace('\\', '/');
        return normalized.Contains("/bin/", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("/obj/", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("/node_modules/", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("/.git/", StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith(".generated.cs", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs git in the given repository with -C. Each argument is passed separately, not through a
    /// shell. Standard output is read to the end, then standard error, then the method waits for
    /// exit. A non-zero exit code throws with git's error text; otherwise the raw output is
    /// returned.
    /// </summary>
    internal static async Task<string> RunGitAsync(string repositoryPath, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "git",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-C");
        startInfo.ArgumentList.Add(repositoryPath);
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start git process.");
        var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = await process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"Git command failed: {error}");
        }

        return output;
    }

    /// <summary>
    /// Blank input becomes null. Otherwise every "refs/heads/" is removed, whatever its case.
    /// </summary>
    private static string? TrimRef(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Replace("refs/heads/", "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Carries a built inventory from either source back to OnboardAsync, which stores it.
    /// </summary>
    private sealed record RepositoryInventory(
        string RepositoryName,
        string? DefaultBranch,
        string? CurrentCommit,
        IReadOnlyList<CodeFileInventoryItem> Files,
        object? Metadata);

    internal sealed record AzureDevOpsRepositoryUrl(
        string BaseUrl,
        string Organization,
        string ProjectName,
        string RepositoryName)
    {
        public static AzureDevOpsRepositoryUrl Parse(string value)
        {
            var uri = new Uri(value);
            var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || !parts.Contains("_git", StringComparer.OrdinalIgnoreCase) || parts[^1].Equals("_git", StringComparison.OrdinalIgnoreCase))
            {
                throw new UriFormatException("Azure DevOps Git repository URL must look like https://dev.azure.com/{org}/{project}/_git/{repo}.");
            }

            var organization = parts[0];
            var projectName = Uri.UnescapeDataString(parts[1]);
            var gitMarkerIndex = Array.FindIndex(parts, segment => segment.Equals("_git", StringComparison.OrdinalIgnoreCase));
            var repositoryName = Uri.UnescapeDataString(parts[gitMarkerIndex + 1]);
            // The base keeps only the scheme, host and organization, and the API paths built in
            // BuildAzureDevOpsInventoryAsync are appended to it.
            var baseUrl = $"{uri.Scheme}://{uri.Host}/{organization}";
            return new AzureDevOpsRepositoryUrl(baseUrl, organization, projectName, repositoryName);
        }
    }
}
