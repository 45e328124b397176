/*
 * Builds a schema name of the form project_<token> from a free-form project name, and wraps a
 * schema name in double quotes only after checking that it has that form.
 */
using System.Text.RegularExpressions;

namespace FennoFen.Api.Services;

public static partial class ProjectSchemaNames
{
    public static string FromProjectName(string projectName)
    {
        // Each run of characters other than a-z and 0-9 becomes one underscore, then edge
        // underscores are dropped, so " My App! " becomes "my_app".
        var token = SchemaTokenPattern()
            .Replace(projectName.Trim().ToLowerInvariant(), "_")
            .Trim('_');
        if (string.IsNullOrWhiteSpace(token))
        {
            // A name with no ASCII letters or digits yields "project_project".
            token = "project";
        }

        return $"project_{token}";
    }

    public static string Quote(string schemaName)
    {
        // The pattern allows no quote characters, so the quoted result cannot break out of its
        // identifier.
        if (!ValidSchemaPattern().IsMatch(schemaName))
        {
            throw new InvalidOperationException($"Invalid project schema name '{schemaName}'.");
        }

        return $"\"{schemaName}\"";
    }

    [GeneratedRegex("[^a-z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex SchemaTokenPattern();

    [GeneratedRegex("^project_[a-z0-9_]+$", RegexOptions.CultureInvariant)]
    private static partial Regex ValidSchemaPattern();
}
