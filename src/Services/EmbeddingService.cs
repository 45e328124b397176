/*
 * Turns knowledge and code facts into 64-slot vectors: each word is hashed into one slot and
 * counted, and the counts are scaled to unit length. Both Embed overloads flatten a fact into one
 * space-separated string, pass it to EmbedText, and keep that string beside the vector.
 */
using System.Security.Cryptography;
using FennoFen.Api.Models;

namespace FennoFen.Api.Services;

public sealed class EmbeddingService
{
    public const string Provider = "deterministic-local";
    public const string Model = "hashing-embedding-v1";
    public const int Dimensions = 64;

    public KnowledgeEmbedding Embed(KnowledgeFact fact)
    {
        var content = string.Join(' ', fact.Kind, fact.Subject, fact.Statement, string.Join(' ', fact.Tags));
        return new KnowledgeEmbedding(fact.Id, Provider, Model, EmbedText(content), content);
    }

    public KnowledgeEmbedding Embed(CodeFact fact)
    {
        var content = string.Join(' ', fact.FactKind, fact.Subject, fact.Statement, fact.FilePath, string.Join(' ', fact.Tags));
        return new KnowledgeEmbedding($"code:{fact.Id}", Provider, Model, EmbedText(content), content);
    }

    public IReadOnlyList<double> EmbedText(string text)
    {
        var vector = new double[Dimensions];
        // Text is lowercased and split on spaces, punctuation and line breaks; blank tokens are
        // dropped.
        foreach (var token in text.ToLowerInvariant().Split([' ', '.', ',', ';', ':', '-', '_', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var hash = Math.Abs(token.GetHashCode(StringComparison.OrdinalIgnoreCase));
            // Repeated or colliding words add up in one slot: "bug Bug" puts 2 in a single slot,
            // which normalizes to 1.0.
            vector[hash % Dimensions] += 1;
        }

        var magnitude = Math.Sqrt(vector.Sum(value => value * value));
        // Text with no tokens gives an all-zero vector, returned unscaled so there is no division
        // by zero.
        return magnitude == 0 ? vector : vector.Select(value => value / magnitude).ToArray();
    }

    public static double CosineSimilarity(IReadOnlyList<double> left, IReadOnlyList<double> right)
    {
        // EmbedText vectors have unit length, so this dot product equals their cosine. Unequal
        // lengths are compared over the shorter prefix, and empty input scores 0.
        var count = Math.Min(left.Count, right.Count);
        if (count == 0)
        {
            return 0;
        }

        var score = 0.0;
        for (var index = 0; index < count; index++)
        {
            score += left[index] * right[index];
        }

        return score;
    }
}
