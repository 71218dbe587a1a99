/*
 * Holds a read-only snapshot of an earlier game choice, with a manual slug and title, an automatic
 * slug and title, and a source label. All five values are set once in the constructor and are only
 * exposed through getters.
 */
using Support;

namespace DictionaryCatalog;

public sealed class PreviousGameSelection
{
    private readonly string previousManualSlug;
    private readonly string previousManualTitle;
    private readonly string previousAutoSlug;
    private readonly string previousAutoTitle;
    private readonly string previousSource;

    public PreviousGameSelection(string previousManualSlug, string previousManualTitle, string previousAutoSlug, string previousAutoTitle, string previousSource)
    {
        this.previousManualSlug = previousManualSlug;
        this.previousManualTitle = previousManualTitle;
        this.previousAutoSlug = previousAutoSlug;
        this.previousAutoTitle = previousAutoTitle;
        // A null source is replaced with a string fetched from HashHelper.LookupString. The other
        // four arguments are stored as given, null included.
        this.previousSource = previousSource ?? HashHelper.LookupString(1265, 38624, 7, -430157085);
    }

    public string PreviousManualSlug => previousManualSlug;

    public string PreviousManualTitle => previousManualTitle;

    public string PreviousAutoSlug => previousAutoSlug;

    public string PreviousAutoTitle => previousAutoTitle;

    public string PreviousSource => previousSource;
}
