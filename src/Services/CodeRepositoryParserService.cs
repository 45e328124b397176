using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FennoFen.Api.Models;
using Npgsql;
using NpgsqlTypes;

namespace FennoFen.Api.Services;

/// <summary>
/// Reads the C# and .NET files of a registered repository's inventory and records the code
/// entities that CodeFactExtractionService turns into facts: controllers, minimal API endpoints,
/// methods, test methods, projects, package references and solutions.
/// </summary>
public sealed partial class CodeRepositoryParserService(HttpClient httpClient, NpgsqlDataSource dataSource, ProjectContextStore projectStore)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string[] TestAttributes = ["Fact", "Theory", "Test", "TestMethod", "TestCase"];

    public async Task<CodeRepositoryParseResult?> ParseAsync(string projectId, Guid repositoryId, CodeRepositoryParseRequest request, CancellationToken cancellationToken)
    {
        // Null means the project has no context schema or the repository is not one of this
        // project's, and nothing is read or written then.
        if (projectStore.GetContextSchema(projectId) is null)
        {
            return null;
        }

        var schema = projectStore.GetRequiredQuotedContextSchema(projectId);
        using var connection = dataSource.OpenConnection();
        var repository = ReadRepository(connection, schema, projectId, repositoryId);
        if (repository is null)
        {
            return null;
        }

        // MaxFiles below 1 still reads one file, and above 10,000 reads 10,000.
        var files = ReadInventory(connection, schema, repositoryId, Math.Clamp(request.MaxFiles, 1, 10_000));
        var entities = new List<ParsedCodeEntity>();
        foreach (var file in files)
        {
            // A local repository is read at the inventoried commit, which need not be checked out.
            var text = repository.SourceType == "git"
                ? await CodeRepositoryInventoryService.RunGitAsync(repository.Url, ["show", $"{repository.CurrentCommit}:{file}"], cancellationToken)
                : await ReadAzureDevOpsFileAsync(repository, file, request.PersonalAccessToken, cancellationToken);
            entities.AddRange(Parse(file, text));
        }

        var indexedAt = DateTimeOffset.UtcNow;
        // Two identical matches on one line, such as the same MapGet route written twice, would
        // give rows that differ only by id; the first is kept.
        var stored = entities
            .DistinctBy(entity => (entity.FilePath, entity.EntityType, entity.FullyQualifiedName, entity.StartLine))
            .Select(entity => new CodeEntity(Guid.NewGuid(), projectId, repositoryId, entity.FilePath, entity.EntityType, entity.Name, entity.FullyQualifiedName,
                entity.Language, entity.StartLine, entity.EndLine, repository.CurrentCommit, entity.Metadata, indexedAt))
            .ToArray();
        // All of the repository's stored entities are replaced, so files beyond MaxFiles in this
        // run lose what an earlier, larger run stored for them.
        ReplaceEntities(connection, schema, repositoryId, stored);
        // Only the first 20 entities are returned as a sample, while the count covers all stored.
        return new CodeRepositoryParseResult(projectId, repositoryId, repository.Name, files.Count, stored.Length, stored.Take(20).ToArray());
    }

    /// <summary>
    /// A line-based reading of C# and MSBuild text: declarations are found by their shape, and a
    /// block ends where its braces balance again.
    /// </summary>
    public static IReadOnlyList<ParsedCodeEntity> Parse(string filePath, string text)
    {
        var name = Path.GetFileNameWithoutExtension(filePath);
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var entities = new List<ParsedCodeEntity>();
        // Files with any other extension give no entities.
        switch (Path.GetExtension(filePath).ToLowerInvariant())
        {
            case ".sln":
                entities.Add(new ParsedCodeEntity(filePath, "Solution", name, filePath, ".NET", 1, lines.Length, new Dictionary<string, string>()));
                break;
            case ".csproj":
                var sdk = SdkPattern().Match(text);
                entities.Add(new ParsedCodeEntity(filePath, "Project", name, filePath, ".NET", 1, lines.Length,
                    sdk.Success ? new Dictionary<string, string> { ["sdk"] = sdk.Groups[1].Value } : new Dictionary<string, string>()));
                // Packages are matched per line, so the opening tag with its Include must sit on
                // one line; that line is both start and end.
                for (var index = 0; index < lines.Length; index++)
                {
                    foreach (Match package in PackagePattern().Matches(lines[index]))
                    {
                        // The version is read only from the matched opening tag, so a Version
                        // child element leaves the metadata empty.
                        var version = VersionPattern().Match(package.Value);
                        // The qualified name is the project file's name and the package, e.g.
                        // Api/Npgsql for Npgsql in Api.csproj.
                        entities.Add(new ParsedCodeEntity(filePath, "PackageReference", package.Groups[1].Value, $"{name}/{package.Groups[1].Value}", ".NET", index + 1, index + 1,
                            version.Success ? new Dictionary<string, string> { ["version"] = version.Groups[1].Value } : new Dictionary<string, string>()));
                    }
                }

                break;
            case ".cs":
                ParseCSharp(filePath, lines, entities);
                break;
        }

        return entities;
    }

    private static void ParseCSharp(string filePath, string[] lines, List<ParsedCodeEntity> entities)
    {
        var ns = "";
        // Enclosing types with the line their block ends on; a type stays until a line past its
        // end is reached.
        var types = new Stack<(string Name, int EndLine)>();
        // Names from attribute-only lines, held for the next declaration line.
        var attributes = new List<string>();
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            var lineNumber = index + 1;
            // Types whose block ended before this line are dropped first, so the scope names only
            // enclosing types.
            while (types.Count > 0 && types.Peek().EndLine < lineNumber)
            {
                types.Pop();
            }

            // Scope is taken before this line is matched, so a type is qualified by its outer
            // types, not by itself. In namespace A.B, a method of Inner nested in Outer gets
            // A.B.Outer.Inner; an empty namespace is left out.
            var scope = string.Join('.', new[] { ns }.Concat(types.Reverse().Select(type => type.Name)).Where(part => part.Length > 0));
            if (NamespacePattern().Match(line) is { Success: true } namespaceMatch)
            {
                // A later namespace line replaces the earlier one and is never popped, so
                // file-scoped and block namespaces read the same.
                ns = namespaceMatch.Groups[1].Value;
            }
            else if (AttributePattern().Match(line) is { Success: true } attribute)
            {
                // [Fact, Trait("a", "b")] gives Fact, Trait and a piece of the second argument,
                // since the split on commas ignores parentheses; later checks compare whole names
                // only.
                attributes.AddRange(attribute.Groups[1].Value.Split(',').Select(part => part.Trim().Split('(')[0].Trim()));
                // Skipping the clear below lets consecutive attribute lines add up for the next
                // declaration; endpoints are not scanned on this line.
                continue;
            }
            else if (TypePattern().Match(line) is { Success: true } type)
            {
                var typeName = type.Groups[1].Value;
                // Found from the declaration line, so a brace on the next line still counts; a
                // record ending in ';' before any brace ends here.
                var endLine = BlockEnd(lines, index);
                // A controller is a type named ...Controller, one marked [ApiController] just
                // above, or one whose base list on this line names Controller or ControllerBase.
                if (typeName.EndsWith("Controller", StringComparison.Ordinal) || attributes.Contains("ApiController") || ControllerBasePattern().IsMatch(line))
                {
                    entities.Add(new ParsedCodeEntity(filePath, "Controller", typeName, Qualify(scope, typeName), "C#", lineNumber, endLine, new Dictionary<string, string>()));
                }

                // Every type is pushed, controller or not, so its members are qualified by it.
                types.Push((typeName, endLine));
            }
            else if (types.Count > 0 && MethodPattern().Match(line) is { Success: true } method && !method.Groups[1].Value.Equals(types.Peek().Name, StringComparison.Ordinal))
            {
                // Methods are sought only inside a type, and a match named like the enclosing type
                // is taken as a constructor and skipped. A namespace, attribute or type line is
                // never also a method.
                var methodName = method.Groups[1].Value;
                // Names are compared exactly, so FactAttribute or Xunit.Fact does not make a test
                // method.
                var entityType = attributes.Any(attribute => TestAttributes.Contains(attribute)) ? "TestMethod" : "Method";
                entities.Add(new ParsedCodeEntity(filePath, entityType, methodName, Qualify(scope, methodName), "C#", lineNumber, BlockEnd(lines, index), new Dictionary<string, string>()));
            }

            // Endpoints are scanned on every non-attribute line, namespace, type and method lines
            // included, and one line may hold several; only a string literal route matches.
            foreach (Match endpoint in EndpointPattern().Matches(line))
            {
                var httpMethod = endpoint.Groups[1].Value.ToUpperInvariant();
                var route = endpoint.Groups[2].Value;
                entities.Add(new ParsedCodeEntity(filePath, "MinimalApiEndpoint", $"{httpMethod} {route}", Qualify(scope, $"{httpMethod} {route}"), "C#", lineNumber, lineNumber,
                    new Dictionary<string, string> { ["httpMethod"] = httpMethod, ["route"] = route }));
            }

            // Any other line, blank or comment lines included, drops the gathered attributes, so
            // an attribute must sit directly above its declaration.
            attributes.Clear();
        }
    }

    private static string Qualify(string scope, string name) => scope.Length == 0 ? name : $"{scope}.{name}";

    /// <summary>
    /// The line where the braces opened from the given line balance again; a declaration that
    /// ends with ';' before any brace opens (an expression body) ends on that line.
    /// </summary>
    private static int BlockEnd(string[] lines, int start)
    {
        var depth = 0;
        var opened = false;
        for (var index = start; index < lines.Length; index++)
        {
            foreach (var character in lines[index])
            {
                if (character == '{')
                {
                    depth++;
                    opened = true;
                }
                else if (character == '}')
                {
                    depth--;
                }
                else if (character == ';' && !opened)
                {
                    // A ';' counts only before the first '{', so statements inside the body never
                    // end the block.
                    return index + 1;
                }
            }

            // Balance is checked only at the end of a line, so "} else {" keeps the block open.
            if (opened && depth <= 0)
            {
                return index + 1;
            }
        }

        // Braces that never balance run the block to the last line.
        return lines.Length;
    }

    private async Task<string> ReadAzureDevOpsFileAsync(RepositoryRow repository, string filePath, string? personalAccessToken, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(personalAccessToken))
        {
            throw new InvalidOperationException("A personal access token is required to read an Azure DevOps Git repository.");
        }

        var url = CodeRepositoryInventoryService.AzureDevOpsRepositoryUrl.Parse(repository.Url);
        // With a default branch the file is read at that branch's head rather than at the
        // inventoried commit; without one, no version is named.
        var itemUrl = $"{url.BaseUrl}/{Uri.EscapeDataString(url.ProjectName)}/_apis/git/repositories/{Uri.EscapeDataString(url.RepositoryName)}/items"
            + $"?path={Uri.EscapeDataString("/" + filePath)}&includeContent=true&$format=json&api-version=7.1"
            + (repository.DefaultBranch is null ? "" : $"&versionDescriptor.version={Uri.EscapeDataString(repository.DefaultBranch)}&versionDescriptor.versionType=branch");
        using var message = new HttpRequestMessage(HttpMethod.Get, itemUrl);
        // Basic authentication with an empty user name and the token as the password.
        message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes($":{personalAccessToken}")));
        using var response = await httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // A response without content throws, and null content reads as empty text.
        return document.RootElement.GetProperty("content").GetString() ?? "";
    }

    private static RepositoryRow? ReadRepository(NpgsqlConnection connection, string schema, string projectId, Guid repositoryId)
    {
        // Filtering by project as well means a repository id of another project gives null.
        using var command = new NpgsqlCommand($"""
            SELECT source_type, repository_url, repository_name, default_branch, current_commit
            FROM {schema}.code_repositories
            WHERE project_id = @project_id
              AND id = @repository_id
            """, connection);
        command.Parameters.AddWithValue("project_id", projectId);
        command.Parameters.AddWithValue("repository_id", repositoryId);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new RepositoryRow(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4))
            : null;
    }

    private static IReadOnlyList<string> ReadInventory(NpgsqlConnection connection, string schema, Guid repositoryId, int maxFiles)
    {
        // Only C# and .NET inventory rows are read; ordering by path makes the limit pick the same
        // files each run.
        using var command = new NpgsqlCommand($"""
            SELECT file_path
            FROM {schema}.code_file_inventory
            WHERE repository_id = @repository_id
              AND language IN ('C#', '.NET')
            ORDER BY file_path
            LIMIT @limit
            """, connection);
        command.Parameters.AddWithValue("repository_id", repositoryId);
        command.Parameters.AddWithValue("limit", maxFiles);
        using var reader = command.ExecuteReader();
        var files = new List<string>();
        while (reader.Read())
        {
            files.Add(reader.GetString(0));
        }

        return files;
    }

    private static void ReplaceEntities(NpgsqlConnection connection, string schema, Guid repositoryId, IReadOnlyList<CodeEntity> entities)
    {
        // The delete and the inserts share one transaction, so a failure before Commit leaves the
        // previous entities in place.
        using var transaction = connection.BeginTransaction();
        using (var delete = new NpgsqlCommand($"DELETE FROM {schema}.code_entities WHERE repository_id = @repository_id", connection, transaction))
        {
            delete.Parameters.AddWithValue("repository_id", repositoryId);
            delete.ExecuteNonQuery();
        }

        foreach (var entity in entities)
        {
            using var insert = new NpgsqlCommand($"""
                INSERT INTO {schema}.code_entities
                    (id, project_id, repository_id, file_path, entity_type, name, fully_qualified_name, language, start_line, end_line, commit_sha, metadata, indexed_at)
                VALUES
                    (@id, @project_id, @repository_id, @file_path, @entity_type, @name, @fully_qualified_name, @language, @start_line, @end_line, @commit_sha, @metadata, @indexed_at)
                """, connection, transaction);
            insert.Parameters.AddWithValue("id", entity.Id);
            insert.Parameters.AddWithValue("project_id", entity.ProjectId);
            insert.Parameters.AddWithValue("repository_id", entity.RepositoryId);
            insert.Parameters.AddWithValue("file_path", entity.FilePath);
            insert.Parameters.AddWithValue("entity_type", entity.EntityType);
            insert.Parameters.AddWithValue("name", entity.Name);
            insert.Parameters.AddWithValue("fully_qualified_name", entity.FullyQualifiedName);
            insert.Parameters.AddWithValue("language", entity.Language);
            insert.Parameters.AddWithValue("start_line", entity.StartLine);
            insert.Parameters.Add("end_line", NpgsqlDbType.Integer).Value = (object?)entity.EndLine ?? DBNull.Value;
            insert.Parameters.Add("commit_sha", NpgsqlDbType.Text).Value = (object?)entity.CommitSha ?? DBNull.Value;
            // Metadata is stored as jsonb, and an empty dictionary as {}.
            insert.Parameters.Add("metadata", NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(entity.Metadata, JsonOptions);
            insert.Parameters.AddWithValue("indexed_at", entity.IndexedAt);
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    private sealed record RepositoryRow(string SourceType, string Url, string Name, string? DefaultBranch, string? CurrentCommit);

    [GeneratedRegex(@"^\s*namespace\s+([\w.]+)")]
    private static partial Regex NamespacePattern();

    /// <summary>
    /// Matches only a line holding nothing but one bracketed attribute list.
    /// </summary>
    [GeneratedRegex(@"^\s*\[([^\]]+)\]\s*$")]
    private static partial Regex AttributePattern();

    /// <summary>
    /// Matches the keyword anywhere in the line and takes the next word as the type name.
    /// </summary>
    [GeneratedRegex(@"\b(?:class|record|struct|interface)\s+(\w+)")]
    private static partial Regex TypePattern();

    [GeneratedRegex(@":\s*(?:[\w.]+\.)?(?:ControllerBase|Controller)\b")]
    private static partial Regex ControllerBasePattern();

    /// <summary>
    /// At least one listed modifier is needed, so members declared without one are not methods
    /// here; the name is the word just before '(' or a generic parameter list.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:(?:public|private|protected|internal|static|async|virtual|override|sealed|abstract|partial|new)\s+)+[\w<>\[\],.?\s]+?\s(\w+)\s*(?:<[^>]*>)?\s*\(")]
    private static partial Regex MethodPattern();

    /// <summary>
    /// Group 1 is the verb after Map, and group 2 the first argument when that is a plain string
    /// literal.
    /// </summary>
    [GeneratedRegex(@"\.Map(Get|Post|Put|Delete|Patch)\(\s*""([^""]*)""")]
    private static partial Regex EndpointPattern();

    [GeneratedRegex(@"<Project\s+Sdk=""([^""]+)""")]
    private static partial Regex SdkPattern();

    [GeneratedRegex(@"<PackageReference\s+Include=""([^""]+)""[^>]*>")]
    private static partial Regex PackagePattern();

    [GeneratedRegex(@"Version=""([^""]+)""")]
    private static partial Regex VersionPattern();
}
