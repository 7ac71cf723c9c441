/*
 * Immutable record pairing a name with its text, compared by value.
 */
namespace Valrato.Core;

public sealed record BriefDocument(string Name, string Text);
