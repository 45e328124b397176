// Plain stand-in for the OpenAI Responses API (and its Azure OpenAI form). It answers with a JSON
// object that follows the TypeScript shape written in the prompt: each string quotes the prompt's
// first sentence, a literal union takes its first literal, a number is 0, a boolean is false and an
// array holds one element built the same way.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FennoFen.Stubs;

public static class OpenAiStub
{
    public static string Answer(string prompt)
    {
        var sentence = prompt.Trim().Split('\n')[0];
        var end = sentence.IndexOf(". ", StringComparison.Ordinal);
        sentence = end < 0 ? sentence.Trim() : sentence[..(end + 1)];
        var marker = prompt.IndexOf("TypeScript shape:", StringComparison.Ordinal);
        var start = marker < 0 ? -1 : prompt.IndexOf('{', marker);
        if (start < 0)
        {
            return "{}";
        }

        var position = start;
        return Value(prompt, ref position, sentence)!.ToJsonString();
    }

    private static JsonNode? Value(string shape, ref int i, string sentence)
    {
        SkipSpace(shape, ref i);
        JsonNode? value;
        if (shape[i] == '{')
        {
            var obj = new JsonObject();
            i++;
            while (true)
            {
                SkipSpace(shape, ref i);
                if (shape[i] == '}')
                {
                    i++;
                    break;
                }

                var key = Literal(shape, ref i);
                SkipSpace(shape, ref i);
                i++; // ':'
                obj[key] = Value(shape, ref i, sentence);
                SkipSpace(shape, ref i);
                if (shape[i] == ',')
                {
                    i++;
                }
            }

            value = obj;
        }
        else if (shape[i] == '[')
        {
            i++;
            SkipSpace(shape, ref i);
            var array = new JsonArray();
            if (shape[i] != ']')
            {
                array.Add(Value(shape, ref i, sentence));
                SkipSpace(shape, ref i);
            }

            i++; // ']'
            value = array;
        }
        else if (shape[i] == '"')
        {
            value = Literal(shape, ref i);
        }
        else
        {
            var word = i;
            while (i < shape.Length && char.IsLetter(shape[i]))
            {
                i++;
            }

            value = shape[word..i] switch
            {
                "number" => 0,
                "boolean" => false,
                "null" => null,
                _ => sentence
            };
        }

        while (i + 1 < shape.Length && shape[i] == '[' && shape[i + 1] == ']')
        {
            i += 2;
            value = new JsonArray(value);
        }

        SkipSpace(shape, ref i);
        if (i < shape.Length && shape[i] == '|')
        {
            i++;
            Value(shape, ref i, sentence);
        }

        return value;
    }

    private static string Literal(string shape, ref int i)
    {
        var close = shape.IndexOf('"', i + 1);
        var text = shape[(i + 1)..close];
        i = close + 1;
        return text;
    }

    private static void SkipSpace(string shape, ref int i)
    {
        while (i < shape.Length && char.IsWhiteSpace(shape[i]))
        {
            i++;
        }
    }
}

public static class OpenAiEndpoints
{
    public static void MapOpenAi(this WebApplication app)
    {
        var key = app.Configuration["OpenAiKey"] ?? "stand-in-openai-key";
        IResult Respond(HttpRequest request, JsonElement body)
        {
            if (request.Headers.Authorization.ToString() != $"Bearer {key}" && request.Headers["api-key"].ToString() != key)
            {
                return Results.Unauthorized();
            }

            var output = OpenAiStub.Answer(body.GetProperty("input").GetString() ?? "");
            return Results.Ok(new { id = $"resp_{Guid.NewGuid():N}", @object = "response", output_text = output });
        }

        app.MapPost("/v1/responses", Respond);
        app.MapPost("/openai/deployments/{deployment}/responses", Respond);
    }
}
