/*
 * Immutable error payload pairing a code with a readable message.
 */
namespace FennoFen.Api.Models;

public sealed record ApiError(string Code, string Message);
