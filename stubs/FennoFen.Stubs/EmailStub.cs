// Stand-in for Azure Communication Email: keeps every message that is sent to it and lists them.
using System.Collections.Concurrent;
using System.Text.Json;

namespace FennoFen.Stubs;

public sealed class EmailStub
{
    public ConcurrentQueue<JsonElement> Messages { get; } = new();
}

public static class EmailEndpoints
{
    public static void MapEmail(this WebApplication app)
    {
        app.MapPost("/emails:send", (HttpRequest request, JsonElement message, EmailStub email) =>
        {
            if (string.IsNullOrWhiteSpace(request.Headers["x-ms-access-key"]))
            {
                return Results.Unauthorized();
            }

            email.Messages.Enqueue(message.Clone());
            return Results.Accepted(value: new { id = Guid.NewGuid(), status = "Running" });
        });
        app.MapGet("/emails", (EmailStub email) => email.Messages.ToArray());
    }
}
