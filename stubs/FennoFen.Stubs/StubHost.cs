// Stand-in service for the outside hosts the FennoFen API talks to, which can't be reached here:
// Microsoft Entra sign-in keys and tokens, the Azure DevOps REST API, Azure Communication Email,
// the OpenAI Responses API and a Jira Cloud site.
// It listens on 127.0.0.1, keeps everything in memory and works on what it is sent.
namespace FennoFen.Stubs;

public static class StubHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<EntraStub>();
        builder.Services.AddSingleton<AzureDevOpsStub>();
        builder.Services.AddSingleton<EmailStub>();
        builder.Services.AddSingleton<JiraStub>();
        var app = builder.Build();
        app.MapEntra();
        app.MapAzureDevOps();
        app.MapEmail();
        app.MapOpenAi();
        app.MapJira();
        app.MapAzureDevOpsGit();
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
