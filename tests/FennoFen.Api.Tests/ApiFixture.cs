/*
 * Sets up the shared environment for the API tests. InitializeAsync recreates the PostgreSQL test
 * database, then starts the stub host on a loopback port the OS chooses, and only then builds the
 * API factory, because WithSettings reads StubUrl while configuring the web host. Tests then get
 * anonymous or bearer-token clients, seed Azure DevOps work items through the stub's REST routes,
 * and read the database directly with Scalar. ApiCollection makes xUnit share one instance across
 * the "api" collection, so database and stub state carry over from test to test until DisposeAsync
 * tears everything down.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FennoFen.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;

namespace FennoFen.Api.Tests;

/// <summary>
/// One API on a fresh PostgreSQL database, and the stand-in service on a free loopback port that
/// the API's settings point at.
/// </summary>
public sealed class ApiFixture : IAsyncLifetime
{
    /// <summary>
    /// Names the server but no database. The admin connection in InitializeAsync appends the
    /// postgres maintenance database, and ConnectionString appends the test database that each run
    /// drops and recreates.
    /// </summary>
    private const string Server = "Host=127.0.0.1;Port=5432;Username=fennofen_app;Password=fennofen_app";
    public const string ConnectionString = Server + ";Database=fennofen_test";

    /// <summary>
    /// Kept so DisposeAsync can stop the stub host; it stays null until InitializeAsync has built
    /// it.
    /// </summary>
    private WebApplication? _stubs;
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    /// <summary>
    /// Stays empty until the stub host has started, so WithSettings gives correct URLs only after
    /// InitializeAsync has run.
    /// </summary>
    public string StubUrl { get; private set; } = "";

    /// <summary>The folder whose sub-folders the stand-in serves as Azure DevOps Git repositories.</summary>
    public string GitRoot { get; } = Directory.CreateTempSubdirectory("fennofen-git-").FullName;

    public async Task InitializeAsync()
    {
        // Pools are cleared first because an idle pooled connection to fennofen_test would keep a
        // session open. FORCE on the drop also ends any remaining sessions, so the database is
        // recreated empty.
        NpgsqlConnection.ClearAllPools();
        await using (var admin = new NpgsqlConnection(Server + ";Database=postgres"))
        {
            await admin.OpenAsync();
            await new NpgsqlCommand("DROP DATABASE IF EXISTS fennofen_test WITH (FORCE)", admin).ExecuteNonQueryAsync();
            await new NpgsqlCommand("CREATE DATABASE fennofen_test", admin).ExecuteNonQueryAsync();
        }

        // Port 0 lets the OS pick a free port. The address actually bound is read back from Urls
        // after StartAsync, which is why StubUrl is set only after the host starts.
        _stubs = StubHost.Build(["--urls", "http://127.0.0.1:0", "--AzureDevOpsGitRoot", GitRoot]);
        await _stubs.StartAsync();
        StubUrl = _stubs.Urls.First();
        // The default factory has no extra settings. Tests that need another configuration call
        // WithSettings and dispose the factory they get.
        Factory = WithSettings(new Dictionary<string, string>());
    }

    /// <summary>
    /// Each call builds a separate host on the same database, stub and Git root. Entries in
    /// settings are applied after the defaults, and UseSetting with the same key replaces the
    /// earlier value, so callers can override any default. Passing OpenAI:ApiKey adds a key that no
    /// default sets.
    /// </summary>
    public WebApplicationFactory<Program> WithSettings(IReadOnlyDictionary<string, string> settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseSetting("Database:ConnectionString", ConnectionString);
            builder.UseSetting("Entra:Instance", StubUrl);
            builder.UseSetting("AzureDevOps:BaseUrl", StubUrl);
            builder.UseSetting("CodeRepositories:LocalRoot", GitRoot);
            // Points the OpenAI client at /v1 under the stub, and puts the stub URL in as the
            // endpoint of the email connection string.
            builder.UseSetting("OpenAI:BaseUrl", StubUrl + "/v1");
            builder.UseSetting("Email:AcsConnectionString", $"endpoint={StubUrl}/;accesskey=test-key");
            foreach (var (key, value) in settings)
            {
                builder.UseSetting(key, value);
            }
        });

    public HttpClient Anonymous() => Factory.CreateClient();

    /// <summary>A client signed in through the Entra stand-in as the user given.</summary>
    public async Task<HttpClient> SignedIn(string objectId, string? email = null, string tenant = "tenant-a", string audience = "fennofen-local-api")
    {
        using var stub = new HttpClient();
        // Requests a token from the stub's v2.0 token route for the tenant, audience and object
        // id. A null email becomes a mailbox built from the object id, and the display name is
        // "User " followed by the object id.
        var response = await stub.PostAsJsonAsync($"{StubUrl}/{tenant}/oauth2/v2.0/token", new TokenRequest(audience, objectId, $"User {objectId}", email ?? $"{objectId}@contoso.com"));
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString();
        // The client comes from the default Factory. Clients for factories from WithSettings need
        // the header copied onto them separately.
        var client = Factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>Creates a work item in the Azure DevOps stand-in, as a user would, and returns its id.</summary>
    public async Task<int> SeedWorkItem(string organization, string project, string type, string title, IReadOnlyDictionary<string, object>? fields = null, params int[] relatedIds)
    {
        // Builds a JSON Patch list. The title is always added, then one add per extra field, then
        // one Related link per id in relatedIds. A title, two fields and one related id give four
        // operations.
        var patch = new List<object> { new { op = "add", path = "/fields/System.Title", value = title } };
        patch.AddRange((fields ?? new Dictionary<string, object>()).Select(field => new { op = "add", path = $"/fields/{field.Key}", value = field.Value }));
        patch.AddRange(relatedIds.Select(id => new { op = "add", path = "/relations/-", value = new { rel = "System.LinkTypes.Related", url = $"https://dev.azure.com/{organization}/_apis/wit/workItems/{id}" } }));
        using var stub = new HttpClient();
        // The "$" before the escaped type belongs to the Azure DevOps create route, which names
        // the work item type after a dollar sign. Project and type are escaped because names such
        // as "User Story" contain spaces.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{StubUrl}/{organization}/{Uri.EscapeDataString(project)}/_apis/wit/workitems/${Uri.EscapeDataString(type)}?api-version=7.1")
        {
            Content = JsonContent.Create(patch)
        };
        // Calls the stub's work item route directly with Basic credentials, without going through
        // the API.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String("test:pat"u8.ToArray()));
        var response = await stub.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // Returns the id the stub assigned. Tests use it as a related id for later items and
        // inside API routes.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
    }

    /// <summary>
    /// Opens a new connection on the test database for each call, binds the named parameters, and
    /// casts the first column of the first row to T. PostgreSQL count(*) yields bigint, so callers
    /// pass long for counts.
    /// </summary>
    public static async Task<T?> Scalar<T>(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return (T?)await command.ExecuteScalarAsync();
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        if (_stubs is not null)
        {
            await _stubs.DisposeAsync();
        }

        // Removes the temporary Git folder together with every repository the tests wrote and
        // committed under it.
        Directory.Delete(GitRoot, recursive: true);
    }
}

/// <summary>
/// Test classes marked [Collection("api")] share the single ApiFixture, and xUnit does not run
/// tests of one collection in parallel with each other.
/// </summary>
[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<ApiFixture>;
