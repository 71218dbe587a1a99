/*
 * Status tones for ShowModuleStatus and the result ShowPsnModal returns.
 */
namespace PS5Translator.Windows.Modules.CatalogAndUpdates;

public enum ModuleStatusTone
{
    Neutral,
    Info,
    Success,
    Warning,
    Error,
}

public enum PsnModalResult
{
    None,
    Confirm,
    Cancel,
}
