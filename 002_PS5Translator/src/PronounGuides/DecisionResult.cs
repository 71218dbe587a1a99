/*
 * Immutable holder that carries a single RuntimeHealth value as its decision.
 */
using DictionaryCatalog;

namespace PronounGuides;

public sealed class DecisionResult
{
    private readonly RuntimeHealth decision;

    public RuntimeHealth Decision => decision;

    public DecisionResult(RuntimeHealth decision)
    {
        this.decision = decision;
    }
}
