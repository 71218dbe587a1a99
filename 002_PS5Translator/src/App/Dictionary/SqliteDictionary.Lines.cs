namespace App.Dictionary;

public sealed partial class SqliteDictionary
{
    /// <summary>
    /// True when the label before the colon is not a speaker's name, so the whole line is ordinary
    /// text ("note: ...", "Objective: ..." or "Step 2: ..."): a label that starts lowercase,
    /// holds a digit, or is a HUD objective starter word.
    /// </summary>
    private static bool IsUnattributedLine(string line, string label)
    {
        if (string.IsNullOrWhiteSpace(line) || string.IsNullOrWhiteSpace(label))
            return false;

        string trimmed = label.Trim();
        return char.IsLower(trimmed[0])
            || trimmed.Any(char.IsDigit)
            || HudObjectiveStarterWords.Contains(trimmed);
    }
}
