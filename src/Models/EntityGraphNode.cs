/*
 * Graph node record with an id, type, label and read-only tag list.
 */
namespace FennoFen.Api.Models;

public sealed record EntityGraphNode(
    string Id,
    string Type,
    string Label,
    IReadOnlyList<string> Tags
);
