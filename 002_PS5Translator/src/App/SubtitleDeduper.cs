/*
 * Keeps a bounded queue of recently accepted subtitle lines and drops incoming lines that
 * DuplicateTextFilter.AreSimilar judges close to any of them. FilterNew trims lines, skips blank
 * ones, and accepts each line not similar to the history. SplitAndFilter breaks raw text into
 * lines first, Remember records lines without returning them, and Reset empties the history.
 */
namespace App;

/// <summary>记住最近显示过的字幕行，过滤掉与其相似的新行。</summary>
public sealed class SubtitleDeduper
{
    private readonly int _maxHistory;
    private readonly double _similarityThreshold;
    private readonly Queue<string> _recent = new();

    public SubtitleDeduper(int maxHistory = 6, double similarityThreshold = 0.86)
    {
        // At least two lines are kept; Push drops the oldest once the count exceeds this.
        _maxHistory = Math.Max(2, maxHistory);
        _similarityThreshold = similarityThreshold;
    }

    public void Reset()
    {
        _recent.Clear();
    }

    /// <summary>返回未在最近历史中出现过的行，并把它们记入历史。</summary>
    public IReadOnlyList<string> FilterNew(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
            return Array.Empty<string>();

        var trimmed = new List<string>(lines.Count);
        foreach (var line in lines)
        {
            var text = line.Trim();
            if (text.Length > 0)
                trimmed.Add(text);
        }

        if (trimmed.Count == 0)
            return Array.Empty<string>();

        var result = new List<string>();
        foreach (var text in trimmed)
        {
            if (!IsRecent(text))
            {
                result.Add(text);
                // Each line is pushed as soon as it is accepted, so a near-duplicate later in the
                // same batch is filtered too.
                Push(text);
            }
        }

        return result;
    }

    public IReadOnlyList<string> SplitAndFilter(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<string>();

        var parts = text.Replace("<unreadable:a>", "<unreadable:b>")
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return FilterNew(parts);
    }

    public bool IsRecent(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return false;

        foreach (var previous in _recent)
        {
            if (DuplicateTextFilter.AreSimilar(previous, line, _similarityThreshold, 0.85, 0.72))
                return true;
        }

        return false;
    }

    /// <summary>把行记入历史（不返回结果）。</summary>
    public void Remember(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            var text = line.Trim();
            // Lines already similar to the history are skipped, so the queue does not fill with
            // near-copies.
            if (text.Length > 0 && !IsRecent(text))
                Push(text);
        }
    }

    private void Push(string text)
    {
        _recent.Enqueue(text);
        while (_recent.Count > _maxHistory)
            _recent.Dequeue();
    }
}
