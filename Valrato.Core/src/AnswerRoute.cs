namespace Valrato.Core;

/// <summary>Which answering path a question took.</summary>
public enum AnswerRoute
{
    Fast,
    Complex,
}
