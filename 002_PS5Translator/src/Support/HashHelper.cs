// STAND-IN. The shipped build hid its own string literals and the case order of some flattened
// methods behind this class; the table behind it is not in the repository. This stand-in decodes
// nothing: LookupString returns a stable token made from its four numbers (so different strings
// stay different and the same call always gives the same token; letters, digits and '_' only, so it
// also stands as a file or folder name), and ComputeHash recovers no case,
// so a flattened method that depends on it reaches its own `default:` case and throws.
namespace Support;

public static class HashHelper
{
    public static string LookupString(int index, int offset, int length, int key) => $"s{index}_{offset}_{length}_{(uint)key}";

    public static int ComputeHash(int state, int key, int caseCount) => caseCount;
}
