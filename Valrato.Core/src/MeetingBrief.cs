using System.Runtime.CompilerServices;

namespace Valrato.Core;

/// <summary>
/// Meeting context written by the user before the call (title, agenda,
/// materials) and injected into the model as the HIGHEST-priority context —
/// it is the call's ground truth, above screen, transcript and memory.
/// </summary>
public sealed record MeetingBrief(
    string Title,
    string Type,
    string Client,
    string Agenda,
    string Instructions,
    IReadOnlyList<BriefDocument> Documents)
{
    public static readonly string[] Types = ["support", "sales", "project", "internal", "other"];

    /// <summary>
    /// Counts only document text, not title, agenda or instructions, and is zero when there are no
    /// documents.
    /// </summary>
    public int TotalChars => Documents.Sum(static d => d.Text.Length);

    /// <summary>Briefs compare by reference.</summary>
    public bool Equals(MeetingBrief? other) => ReferenceEquals(this, other);

    /// <summary>
    /// Hash by identity to stay consistent with the reference Equals above, since the generated
    /// record hash would mix in field values.
    /// </summary>
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}
