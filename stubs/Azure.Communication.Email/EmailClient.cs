// Stand-in for the Azure Communication Email client library, which the package registry does not
// serve. It holds only the members ProjectSharingEmailService calls and really sends: the message is
// POSTed as JSON to {endpoint}/emails:send of the connection string's endpoint.
using System.Net.Http.Json;

namespace Azure.Communication.Email;

public sealed class EmailClient
{
    private static readonly HttpClient Http = new();
    private readonly Uri _endpoint;
    private readonly string _accessKey;

    public EmailClient(string connectionString)
    {
        var parts = connectionString
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => part.Split('=', 2))
            .ToDictionary(pair => pair[0].ToLowerInvariant(), pair => pair.Length == 2 ? pair[1] : "");
        if (!parts.TryGetValue("endpoint", out var endpoint) || !Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            || !parts.TryGetValue("accesskey", out var accessKey) || string.IsNullOrWhiteSpace(accessKey))
        {
            throw new ArgumentException("The connection string must hold endpoint=...;accesskey=...", nameof(connectionString));
        }

        _endpoint = uri;
        _accessKey = accessKey;
    }

    /// <summary>
    /// The wait argument is ignored and nothing is returned, whereas the library's SendAsync
    /// returns an EmailSendOperation and, with WaitUntil.Completed, polls until the send finishes.
    /// </summary>
    public async Task SendAsync(WaitUntil wait, EmailMessage message, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_endpoint.AbsoluteUri.TrimEnd('/') + "/emails:send"))
        {
            Content = JsonContent.Create(new
            {
                senderAddress = message.SenderAddress,
                recipients = new { to = new[] { new { address = message.RecipientAddress } } },
                content = new { subject = message.Content.Subject, plainText = message.Content.PlainText, html = message.Content.Html }
            })
        };
        // The key is sent as is in a header, while the library signs each request with HMAC-SHA256
        // derived from the access key.
        request.Headers.Add("x-ms-access-key", _accessKey);
        using var response = await PostAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new RequestFailedException((int)response.StatusCode, $"Email send failed with status {(int)response.StatusCode}.");
        }
    }

    private static async Task<HttpResponseMessage> PostAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            return await Http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            // A transport failure reaches the caller as RequestFailedException, as Azure.Core clients report it.
            throw new RequestFailedException(exception.Message, exception);
        }
    }
}

public sealed class EmailMessage(string senderAddress, string recipientAddress, EmailContent content)
{
    public string SenderAddress { get; } = senderAddress;
    public string RecipientAddress { get; } = recipientAddress;
    public EmailContent Content { get; } = content;
}

public sealed class EmailContent(string subject)
{
    public string Subject { get; } = subject;
    public string? PlainText { get; set; }
    public string? Html { get; set; }
}
