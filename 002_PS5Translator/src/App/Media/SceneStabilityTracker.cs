/*
 * Tracks which parts of a BGRA video frame have stopped changing and fingerprints text blocks so
 * later frames can be checked against them. ProcessFrame reduces each frame to a 16x9 grid of mean
 * luma and edge energy, compares it with the previous frame and with a per-tile baseline, and
 * keeps per-tile quiet-frame counters and dirty flags. From those it picks a settled region
 * holding text evidence. Callers then query tile counts by rectangle and clear dirty flags once a
 * region is handled. The static helpers build LockedSignature fingerprints for text blocks and
 * later classify a frame as Stable, Settling, Unstable or Unknown by comparing fresh signatures
 * with the locked ones, including small positional shifts.
 */
namespace App.Media;
using System.Numerics;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;
using ScreenTranslation;

// Per-tile stability tracker on a 16x9 luma/edge grid, plus signature helpers that
// fingerprint text blocks so later frames can be matched against them.
public sealed class SceneStabilityTracker
{
    /// <summary>
    /// All tile arrays use index row * 16 + col, with row 0..8 from the top and col 0..15 from the
    /// left, so 144 entries cover the grid.
    /// </summary>
    private readonly float[] _previousLuma = new float[144];   // luma of the previous frame
    private readonly float[] _currentLuma = new float[144];    // luma of the current frame
    private readonly float[] _previousEdge = new float[144];   // edge energy of the previous frame
    private readonly float[] _currentEdge = new float[144];    // edge energy of the current frame
    /// <summary>
    /// Comparing against the confirmed baseline as well as the previous frame catches slow drift. A
    /// tile creeping 2 luma per frame passes the per-frame test every time but exceeds the baseline
    /// limit within a few frames.
    /// </summary>
    private readonly float[] _confirmedLuma = new float[144];  // luma at the last change
    private readonly float[] _confirmedEdge = new float[144];  // edge energy at the last change
    /// <summary>
    /// Filled by ComputeLumaGradients on every ProcessFrame and read by HasTextEvidence and
    /// HasWeakTextEvidence.
    /// </summary>
    private readonly int[] _textHits = new int[144];           // strong-gradient samples per tile
    private readonly int[] _stableFrames = new int[144];       // frames since the tile last changed
    /// <summary>
    /// Set when a tile changes, on the first frame, or by MarkRegionDirty/MarkAllDirty. Cleared
    /// only by ClearRegionDirty and ResetState, so a change stays pending until the caller reports
    /// the region handled.
    /// </summary>
    private readonly bool[] _dirty = new bool[144];            // changed since last cleared
    /// <summary>
    /// 144 slots are enough because a tile is marked visited before it is enqueued and so enters
    /// the queue at most once per search.
    /// </summary>
    private readonly int[] _queue = new int[144];              // flood-fill queue
    private readonly bool[] _visited = new bool[144];          // flood-fill visited flags

    /// <summary>
    /// False until the first usable frame. While false, the counting queries return zeros and
    /// ProcessFrame seeds every history array from the current frame.
    /// </summary>
    private bool _historyInitialized;
    private int _movingTileCount;
    private int _settlingTileCount;

    private readonly int _stableFramesRequired;
    private readonly float _lumaThreshold;
    private readonly float _edgeThreshold;

    /// <summary>
    /// Scratch buffers are per thread and lazily allocated, so the static signature helpers can run
    /// on several threads without sharing scratch space. ComputeSignature uses _profileBuffer and
    /// calls into ComputeCellPattern, which uses _cellGridBuffer, so the nested call does not
    /// overwrite the profile still being read.
    /// </summary>
    [ThreadStatic]
    private static int[]? _profileBuffer;
    [ThreadStatic]
    private static int[]? _rowProfileBuffer;
    [ThreadStatic]
    private static int[]? _cellGridBuffer;

    /// <summary>
    /// 40 of the 144 tiles is about 28% of the grid changing in the latest frame.
    /// </summary>
    public bool IsSceneActivelyMoving => _movingTileCount >= 40;
    public bool HasSettlingTiles => _settlingTileCount > 0;

    /// <summary>
    /// Out-of-range settings are pulled into range rather than rejected. For example,
    /// stableFramesRequired = 0 becomes 1 and lumaThreshold = 20 becomes 15.
    /// </summary>
    public SceneStabilityTracker(int stableFramesRequired = 4, float lumaThreshold = 2.4f, float edgeThreshold = 1.5f)
    {
        _stableFramesRequired = Math.Clamp(stableFramesRequired, 1, 10);
        _lumaThreshold = Math.Clamp(lumaThreshold, 1.0f, 15.0f);
        _edgeThreshold = Math.Clamp(edgeThreshold, 0.5f, 10.0f);
    }

    /// <summary>
    /// Previous and current luma/edge arrays are left as they are, because with _historyInitialized
    /// false the next ProcessFrame overwrites them all before reading.
    /// </summary>
    public void ResetState()
    {
        _historyInitialized = false;
        _movingTileCount = 0;
        Array.Clear(_confirmedLuma);
        Array.Clear(_confirmedEdge);
        _settlingTileCount = 0;
        Array.Clear(_stableFrames);
        Array.Clear(_dirty);
        Array.Clear(_textHits);
    }

    public void MarkAllDirty() { for (int i = 0; i < _dirty.Length; i++) _dirty[i] = true; }

    /// <summary>
    /// An empty rectangle is taken to mean the whole screen. Otherwise every tile the rectangle
    /// touches is flagged and its quiet-frame counter restarts at 0. The next quiet frame then
    /// re-baselines it, and it must collect _stableFramesRequired frames again before it counts as
    /// settled.
    /// </summary>
    public void MarkRegionDirty(NormalizedRect rect)
    {
        if (rect.IsEmpty) { MarkAllDirty(); return; }
        var (minCol, minRow, maxCol, maxRow) = ToTileRange(rect);
        for (int row = minRow; row <= maxRow; row++)
        {
            int rowStart = row * 16;
            for (int col = minCol; col <= maxCol; col++) { int idx = rowStart + col; _dirty[idx] = true; _stableFrames[idx] = 0; }
        }
    }

    /// <summary>
    /// Per frame, this samples the grid, classifies each tile as moving, settling or settled,
    /// updates the baselines and counters, and then asks TryIsolateRegion for a region worth
    /// processing. mergeAllChanges switches that search to a bounding box of all dirty settled
    /// tiles.
    /// </summary>
    public SettlingReport ProcessFrame(ReadOnlySpan<byte> bgra, int width, int height, int stride,
        bool mergeAllChanges = false)
    {
        // A stride of zero or less means tightly packed rows of width * 4 bytes.
        int rowStride = stride > 0 ? stride : width * 4;

        // Frames below 64x36, or buffers too short for height full rows, return a default report
        // and leave all state untouched. For 1920x1080 with stride 7680, at least 8,294,400 bytes
        // are needed.
        if (width < 64 || height < 36 || bgra.Length < height * Math.Max(width * 4, stride))
            return default;

        ComputeLumaGradients(bgra, width, height, rowStride, _currentLuma, _currentEdge, _textHits);

        // The first frame has nothing to compare against. Baselines are copied from it, every tile
        // is flagged dirty, and counters start at 1, so tiles settle after _stableFramesRequired -
        // 1 further quiet frames.
        if (!_historyInitialized)
        {
            // First frame: every tile starts as changed.
            Array.Copy(_currentLuma, _previousLuma, 144);
            Array.Copy(_currentEdge, _previousEdge, 144);
            Array.Copy(_currentLuma, _confirmedLuma, 144);
            Array.Copy(_currentEdge, _confirmedEdge, 144);
            for (int i = 0; i < 144; i++)
            {
                _stableFrames[i] = 1;
                _dirty[i] = true;
            }
            _historyInitialized = true;
            _movingTileCount = 144;
            _settlingTileCount = 144;
            // The report says no region was found, 0 settled and 144 moving, matching the counts
            // stored just above.
            return new SettlingReport(false, default, 0, 144);
        }

        // With the defaults, the baseline limits are 2.4 * 1.65 = 3.96 luma and 1.5 * 1.85 = 2.775
        // edge energy. These are looser than the per-frame limits, so normal noise does not trip
        // them, while accumulated drift does.
        float confirmedLumaLimit = _lumaThreshold * 1.65f;
        float confirmedEdgeLimit = _edgeThreshold * 1.85f;

        int settledCount = 0, settlingCount = 0, movingCount = 0;
        for (int i = 0; i < 144; i++)
        {
            float lumaDelta = MathF.Abs(_currentLuma[i] - _previousLuma[i]);
            float edgeDelta = MathF.Abs(_currentEdge[i] - _previousEdge[i]);
            float confirmedLumaDelta = MathF.Abs(_currentLuma[i] - _confirmedLuma[i]);
            float confirmedEdgeDelta = MathF.Abs(_currentEdge[i] - _confirmedEdge[i]);

            // A tile counts as unchanged only when all four deltas are within their limits. One
            // large delta in either measure against either reference makes it moving.
            bool unchanged = lumaDelta <= _lumaThreshold
                && edgeDelta <= _edgeThreshold && confirmedLumaDelta <= confirmedLumaLimit
                && confirmedEdgeDelta <= confirmedEdgeLimit;

            if (unchanged)
            {
                // A counter of 0 means the tile changed last frame or was forced dirty, so its
                // baseline is stale.
                if (_stableFrames[i] == 0)
                {
                    // First quiet frame after a change: take it as the new baseline.
                    _confirmedLuma[i] = _currentLuma[i];
                    _confirmedEdge[i] = _currentEdge[i];
                }
                // The cap at 100 only keeps the counter bounded. Any threshold up to 10, the
                // constructor maximum, is still met.
                if (_stableFrames[i] < 100) _stableFrames[i]++;
                // With the default requirement of 4, quiet frames 1 to 3 count as settling and
                // frame 4 onward as settled.
                if (_stableFrames[i] >= _stableFramesRequired) settledCount++;
                else settlingCount++;
            }
            else
            {
                // A moving tile resets its counter and baseline and is flagged dirty, so a later
                // settled pass will report it.
                _stableFrames[i] = 0;
                _confirmedLuma[i] = _currentLuma[i];
                _confirmedEdge[i] = _currentEdge[i];
                _dirty[i] = true;
                movingCount++;
            }

            // The previous-frame arrays are updated for every tile, moving or not, so the next
            // per-frame delta is always measured against this frame.
            _previousLuma[i] = _currentLuma[i];
            _previousEdge[i] = _currentEdge[i];
        }

        _movingTileCount = movingCount;
        _settlingTileCount = settlingCount;
        // Counts are stored before TryIsolateRegion runs, and the moving and settling counts are
        // passed in, so the region choice sees this frame's numbers.
        return new SettlingReport(TryIsolateRegion(movingCount, settlingCount, mergeAllChanges, out RegionStabilityInfo region), region, settledCount, movingCount);
    }

    /// <summary>
    /// Only dirty flags are cleared. Quiet-frame counters are kept, so the tiles stay settled but
    /// drop out of region detection until they change again.
    /// </summary>
    public void ClearRegionDirty(NormalizedRect rect)
    {
        var (minCol, minRow, maxCol, maxRow) = ToTileRange(rect);
        for (int row = minRow; row <= maxRow; row++)
        {
            int rowStart = row * 16;
            for (int col = minCol; col <= maxCol; col++)
                _dirty[rowStart + col] = false;
        }
    }

    /// <summary>
    /// Tiles with counters from 1 to threshold - 1 are counted nowhere, so changing + settled can
    /// be less than the number of tiles in the rectangle. Before the first frame, all outputs stay
    /// zero.
    /// </summary>
    public void CountRegionCells(NormalizedRect rect, int minStableFrames, out int changingCount, out int settledCount, out int dirtySettledCount, out int textSettledCount)
    {
        int threshold = Math.Max(1, minStableFrames);
        var (minCol, minRow, maxCol, maxRow) = ToTileRange(rect);
        changingCount = settledCount = dirtySettledCount = textSettledCount = 0;
        if (!_historyInitialized) return;
        for (int row = minRow; row <= maxRow; row++)
        {
            int rowStart = row * 16;
            for (int col = minCol; col <= maxCol; col++)
            {
                // A counter of 0 marks a tile that moved in the latest frame or was forced dirty
                // since.
                int idx = rowStart + col, frames = _stableFrames[idx];
                if (frames == 0) changingCount++;
                else if (frames >= threshold) { settledCount++; if (_dirty[idx]) dirtySettledCount++; if (HasTextEvidence(idx)) textSettledCount++; }
            }
        }
    }

    /// <summary>
    /// Only tiles with at least weak text evidence take part. Each such tile is either settled
    /// (counter at or above threshold) or pending, so settledCount + pendingCount equals the number
    /// of qualifying tiles.
    /// </summary>
    public void CountQualifiedCells(NormalizedRect rect, int minStableFrames, out int settledCount, out int dirtySettledCount, out int pendingCount)
    {
        int threshold = Math.Max(1, minStableFrames);
        var (minCol, minRow, maxCol, maxRow) = ToTileRange(rect);
        settledCount = dirtySettledCount = 0;
        pendingCount = 0;
        if (!_historyInitialized) return;
        for (int row = minRow; row <= maxRow; row++)
        {
            int rowStart = row * 16;
            for (int col = minCol; col <= maxCol; col++)
            {
                int idx = rowStart + col;
                if (!HasWeakTextEvidence(idx)) continue;
                if (_stableFrames[idx] >= threshold)
                {
                    settledCount++;
                    if (_dirty[idx]) dirtySettledCount++;
                }
                else pendingCount++;
            }
        }
    }

    /// <summary>
    /// Sums luma and gradient over a sparse sample grid inside each of the 144 tiles. The gradient
    /// at a sample is |luma - right| + |luma - below|, with neighbours step pixels away. It writes
    /// the mean luma, mean gradient and the count of gradients of 28 or more per tile.
    /// </summary>
    public static void ComputeLumaGradients(ReadOnlySpan<byte> bgra, int width, int height, int stride, float[] lumaOut, float[] edgeOut, int[]? outTextHits = null)
    {
        // Frames 960 or more pixels wide compare pixels two apart, so the gradient spans a similar
        // share of the frame as at smaller widths.
        int step = width >= 960 ? 2 : 1;
        for (int row = 0; row < 9; row++)
        {
            // Integer division spreads any remainder across rows. With height 100, tile rows span
            // 0-11, 11-22, 22-33 and so on.
            int y0 = row * height / 9;
            int y1 = (row + 1) * height / 9;
            // Roughly 10 sample rows and 12 sample columns per tile. For 1920x1080 each tile is
            // 120x120 pixels, giving yStep 12, xStep 10 and 10 x 12 = 120 samples.
            int yStep = Math.Max(2, (y1 - y0) / 10);
            for (int col = 0; col < 16; col++)
            {
                int x0 = col * width / 16;
                int x1 = (col + 1) * width / 16;
                int xStep = Math.Max(2, (x1 - x0) / 12);
                long lumaSum = 0, gradientSum = 0;
                int strongHits = 0, samples = 0;
                // Starting one pixel inside and stopping step pixels before the far edge keeps
                // most right and below neighbours inside the same tile.
                for (int y = y0 + 1; y < y1 - step; y += yStep)
                {
                    int rowOffset = y * stride;
                    // Clamping the below row to the last image row keeps the offset inside the
                    // frame for the bottom tiles.
                    int belowRowOffset = Math.Min(height - 1, y + step) * stride;
                    for (int x = x0 + 1; x < x1 - step; x += xStep)
                    {
                        int here = rowOffset + (x << 2);
                        int right = rowOffset + (Math.Min(width - 1, x + step) << 2);
                        int below = belowRowOffset + (x << 2);
                        // Each sample is taken only when both neighbour pixels lie inside the
                        // buffer. Skipped samples do not count toward the mean.
                        if (below + 2 < bgra.Length && right + 2 < bgra.Length)
                        {
                            int luma = LumaAt(bgra, here);
                            int gradient = Math.Abs(luma - LumaAt(bgra, right)) + Math.Abs(luma - LumaAt(bgra, below));
                            lumaSum += luma;
                            gradientSum += gradient;
                            if (gradient >= 28) strongHits++;
                            samples++;
                        }
                    }
                }
                int idx = row * 16 + col;
                // A tile with no usable samples reports 0 luma and 0 edge energy rather than
                // dividing by zero.
                if (samples > 0)
                {
                    lumaOut[idx] = (float)lumaSum / samples;
                    edgeOut[idx] = (float)gradientSum / samples;
                }
                else
                {
                    lumaOut[idx] = 0f;
                    edgeOut[idx] = 0f;
                }
                if (outTextHits != null) outTextHits[idx] = strongHits;
            }
        }
    }

    /// <summary>
    /// Strong evidence: two or more high-gradient samples, or a mean gradient of 6 or more.
    /// </summary>
    private bool HasTextEvidence(int tile) => _textHits[tile] >= 2 || _currentEdge[tile] >= 6f;

    /// <summary>
    /// Weak evidence, used by CountQualifiedCells: a single high-gradient sample or a mean gradient
    /// of 3.2 or more.
    /// </summary>
    private bool HasWeakTextEvidence(int tile) => _textHits[tile] >= 1 || _currentEdge[tile] >= 3.2f;

    /// <summary>
    /// Tries a sequence of rules in order and returns at the first that decides: a whole-screen
    /// region when most tiles have settled, a whole-screen or no region during a broad transition,
    /// a bounding box of dirty tiles when mergeAllChanges is set, and otherwise the best
    /// flood-filled cluster. Only tiles with at least _stableFramesRequired quiet frames take part
    /// anywhere.
    /// </summary>
    private bool TryIsolateRegion(int movingCount, int settlingCount, bool mergeAllChanges, out RegionStabilityInfo region)
    {
        region = default;
        int settled = 0, settledText = 0, dirty = 0, dirtyText = 0;
        int minCol = 16, maxCol = -1, minRow = 9, maxRow = -1;
        // The bounding box collects only settled tiles that are also dirty. Settled-but-clean
        // tiles count toward the totals only.
        for (int i = 0; i < 144; i++)
        {
            if (_stableFrames[i] < _stableFramesRequired) continue;
            settled++;
            bool hasText = HasTextEvidence(i);
            if (hasText) settledText++;
            if (!_dirty[i]) continue;
            dirty++;
            if (hasText) dirtyText++;
            int col = i % 16, row = i / 16;
            if (col < minCol) minCol = col;
            if (col > maxCol) maxCol = col;
            if (row < minRow) minRow = row;
            if (row > maxRow) maxRow = row;
        }

        // Nothing is reported without at least one pending change and at least one settled tile
        // showing text.
        if (dirty == 0 || settledText == 0) return false;

        // Almost the whole screen has settled: take the full frame.
        if (settled >= 90 && (dirty >= 6 || dirtyText >= 2) && settledText >= 3)
        {
            region = new RegionStabilityInfo(new NormalizedRect(0, 0, 1, 1), true, settled, settledText);
            return true;
        }

        // A broad transition that is nearly finished.
        if (settled < 90 && movingCount <= 28 && settled + settlingCount >= 105 && settled >= 40)
        {
            if (dirty >= 56 && dirtyText >= 6)
            {
                region = new RegionStabilityInfo(new NormalizedRect(0, 0, 1, 1), true, dirty, dirtyText);
                return true;
            }
            return false;
        }

        // The box spans from the lowest to the highest dirty settled column and row. Dirty columns
        // 3 to 7 and rows 2 to 4 give (0.1875, 0.222, 0.3125, 0.333).
        if (mergeAllChanges && dirty < 95 && maxCol >= minCol && maxRow >= minRow)
        {
            // While a small movement is still settling, the merged box is held back until those
            // tiles finish.
            if (movingCount <= 20 && settlingCount > 0) return false;
            if (dirtyText < 1) return false;
            region = new RegionStabilityInfo(new NormalizedRect(minCol / 16d, minRow / 9d, (maxCol - minCol + 1) / 16d, (maxRow - minRow + 1) / 9d), false, dirty, dirtyText);
            return true;
        }

        // Local isolation: flood-fill from settled, dirty text tiles and keep the best cluster.
        Array.Clear(_visited);
        int bestScore = 0;
        for (int seed = 0; seed < 144; seed++)
        {
            if (_visited[seed] || _stableFrames[seed] < _stableFramesRequired || !_dirty[seed] || !HasTextEvidence(seed)) continue;

            int head = 0, tail = 0;
            // Each seed runs a breadth-first search using _queue with head and tail indices.
            // Visited flags carry across seeds, so tiles already absorbed into an earlier cluster
            // are never reseeded.
            _queue[tail++] = seed;
            _visited[seed] = true;
            int clusterMinCol = seed % 16, clusterMaxCol = clusterMinCol;
            int clusterMinRow = seed / 16, clusterMaxRow = clusterMinRow;
            int count = 0, textCount = 0, dirtyCount = 0;
            while (head < tail)
            {
                int tile = _queue[head++];
                int col = tile % 16, row = tile / 16;
                count++;
                if (HasTextEvidence(tile)) textCount++;
                if (_dirty[tile]) dirtyCount++;
                if (col < clusterMinCol) clusterMinCol = col;
                if (col > clusterMaxCol) clusterMaxCol = col;
                if (row < clusterMinRow) clusterMinRow = row;
                if (row > clusterMaxRow) clusterMaxRow = row;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int neighborRow = row + dy;
                    if (neighborRow < 0 || neighborRow >= 9) continue;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        int neighborCol = col + dx;
                        if (neighborCol < 0 || neighborCol >= 16) continue;
                        int neighbor = neighborRow * 16 + neighborCol;
                        if (!_visited[neighbor] && _stableFrames[neighbor] >= _stableFramesRequired
                            && (HasTextEvidence(neighbor) || _dirty[neighbor]))
                        {
                            _visited[neighbor] = true;
                            _queue[tail++] = neighbor;
                        }
                    }
                }
            }

            // A cluster must hold at least two tiles, including at least one text tile and at
            // least one dirty tile.
            if (count < 2 || textCount < 1 || dirtyCount < 1) continue;
            // Text tiles weigh five times as much as other tiles. A cluster of 4 tiles with 3
            // showing text scores 19. Only a strictly higher score replaces the current best, so
            // on a tie the cluster found from the lower tile index wins.
            int score = textCount * 5 + count;
            if (score <= bestScore) continue;
            bestScore = score;
            // The winning cluster is padded by one tile on each side, clamped to the grid. Tiles
            // at columns 5-6 and rows 7-8 become columns 4-7 and rows 6-8, which is (0.25, 0.667,
            // 0.25, 0.333).
            int startCol = Math.Max(0, clusterMinCol - 1);
            int startRow = Math.Max(0, clusterMinRow - 1);
            int endCol = Math.Min(15, clusterMaxCol + 1);
            int endRow = Math.Min(8, clusterMaxRow + 1);
            double x = startCol / 16d;
            double y = startRow / 9d;
            double w = (endCol - startCol + 1) / 16d;
            double h = (endRow - startRow + 1) / 9d;
            // A padded box at least 12 columns wide (12/16 = 0.75) and 6 rows tall (6/9 = 0.667)
            // is reported as the whole screen.
            bool coversScreen = w >= 0.72 && h >= 0.65;
            region = new RegionStabilityInfo(coversScreen ? new NormalizedRect(0, 0, 1, 1) : new NormalizedRect(x, y, w, h), coversScreen, count, textCount);
        }
        // True when any cluster qualified. In that case region holds the highest-scoring one.
        return bestScore > 0;
    }

    /// <summary>
    /// Zones depend only on position: the top edge decides first, then the bottom band, then which
    /// half holds the horizontal centre. A rect at X 0.1 with width 0.3 and Y 0.5 has centre 0.25
    /// and maps to Footer. The comparison code below tallies Footer as the left side and Sidebar as
    /// the right side.
    /// </summary>
    public static BlockLayoutZone ClassifyZone(NormalizedRect rect)
    {
        if (rect.Y < 0.21)      return BlockLayoutZone.Header; // top
        if (rect.Y >= 0.88) return BlockLayoutZone.Body; // bottom
        if (rect.X + rect.Width * 0.5 < 0.5) return BlockLayoutZone.Footer; // left
        return BlockLayoutZone.Sidebar; // right
    }

    /// <summary>
    /// One signature per block, in block order, taken over each block's EraseBounds. The result
    /// array lines up index for index with the blocks list, and later change flags use the same
    /// indices.
    /// </summary>
    public static LockedSignature[] BuildLockedSignatures(ReadOnlySpan<byte> bgra, int width, int height, int stride, IReadOnlyList<ScreenTextBlock> blocks)
    {
        if (blocks.Count == 0 || bgra.IsEmpty || width < 32 || height < 32)
            return Array.Empty<LockedSignature>();
        int rowStride = stride > 0 ? stride : width * 4;
        var signatures = new LockedSignature[blocks.Count];
        for (int i = 0; i < blocks.Count; i++)
            signatures[i] = ComputeSignature(bgra, width, height, rowStride, blocks[i].EraseBounds);
        return signatures;
    }

    public static SurfaceStabilityStatus GetStabilityStatus(ReadOnlySpan<byte> bgra, int width, int height, int stride, LockedSignature[] lockedSigs)
        => AnalyzeSurface(bgra, width, height, stride, lockedSigs).Status;

    /// <summary>
    /// Each locked signature is compared with a fresh one at the same bounds, and the change rules
    /// are applied. Small signature sets get a second chance through IsNearbyMatch. Changed
    /// signatures are tallied by zone, and ClassifyChangedSignatures turns the tallies into a
    /// status. With no changes, the result is Stable if anything was compared and Unknown if not.
    /// </summary>
    public static ScreenStabilitySnapshot AnalyzeSurface(ReadOnlySpan<byte> bgra, int width, int height, int stride, LockedSignature[] lockedSigs)
    {
        int rowStride = stride > 0 ? stride : width * 4;
        // Without locked signatures or pixels, the result is Unknown with zero counts.
        if (lockedSigs.Length == 0 || bgra.IsEmpty)
            return new ScreenStabilitySnapshot(SurfaceStabilityStatus.Unknown, 0, 0, null, default);

        int changedCount = 0, comparedCount = 0, polarityFlips = 0;
        bool strongHeaderChange = false;
        int headerChanged = 0, headerStrong = 0;
        int leftChanged = 0, leftStrong = 0, rightChanged = 0, rightStrong = 0;
        bool[]? changedFlags = null;

        for (int i = 0; i < lockedSigs.Length; i++)
        {
            LockedSignature locked = lockedSigs[i];
            NormalizedRect bounds = locked.EraseBounds;
            // A header signature is skipped only when it is both narrower than 0.08 and shorter
            // than 0.05 of the frame. One that passes either size test is compared.
            if (locked.Zone == BlockLayoutZone.Header && !(bounds.Width >= 0.08) && !(bounds.Height >= 0.05)) continue;
            comparedCount++;

            LockedSignature current = ComputeSignature(bgra, width, height, rowStride, bounds);
            int lumaDelta = Math.Abs(current.MeanLuma - locked.MeanLuma);
            // flipped counts differing pattern bits. minFlips also treats a near-complete
            // inversion as close, so 60 flipped bits give minFlips 4. halfFlips applies the same
            // rule to the upper band (low 32 bits) and lower band (high 32 bits) separately and
            // keeps the worse one. For example, 3 flips in the low half and 28 in the high half
            // give min(3, 29) = 3 and min(28, 4) = 4, so halfFlips is 4.
            ulong diff = locked.PatternBits ^ current.PatternBits;
            int flipped = BitOperations.PopCount(diff);
            int kept = 64 - flipped;
            int minFlips = Math.Min(flipped, kept);
            int lowFlips = BitOperations.PopCount((uint)diff);
            int highFlips = flipped - lowFlips;
            int halfFlips = Math.Max(Math.Min(lowFlips, 32 - lowFlips), Math.Min(highFlips, 32 - highFlips));
            // Named inverted, but true when a block that had strong contrast (a span of 26 or
            // more) now has a span of 14 or less, meaning its detail has flattened.
            bool inverted = locked.ContrastSpan >= 26 && !(current.ContrastSpan > 14);

            // When the pattern still matches, the block counts as changed only if its mean luma
            // moved by 24 or more.
            if (!inverted && minFlips < 15 && halfFlips < 11)
            {
                if (lumaDelta < 24) continue;
            }
            else if (!inverted && locked.ContrastSpan < 26 && current.ContrastSpan < 26)
            {
                // When the pattern differs but both signatures have little contrast, the change
                // must be large on every measure: luma moved by 28 or more and flipped bits
                // between 15 and 47. Otherwise the block is treated as unchanged.
                if (!(lumaDelta >= 28 && flipped >= 15 && kept >= 17)) continue;
            }

            // With fewer than 6 signatures, a block that reappears slightly shifted is not counted
            // as changed.
            if (lockedSigs.Length < 6 && IsNearbyMatch(bgra, width, height, rowStride, locked)) continue;

            changedCount++;
            // The flag array is allocated only once the first change is found. Its being null is
            // how the end of the method detects that nothing changed.
            changedFlags ??= new bool[lockedSigs.Length];
            changedFlags[i] = true;
            // Body-zone changes count toward changedCount but toward none of the zone tallies.
            if (locked.Zone == BlockLayoutZone.Header) headerChanged++;
            else if (locked.Zone == BlockLayoutZone.Footer) leftChanged++;
            else if (locked.Zone == BlockLayoutZone.Sidebar) rightChanged++;

            // A large luma move with at most 19 matching bits, or at most 12 matching bits, counts
            // as a polarity flip. It is tallied separately and does not count toward the
            // strong-change totals.
            bool polarityFlip = !inverted && ((lumaDelta >= 24 && kept <= 19) || (kept <= 12 && flipped >= 52));
            if (polarityFlip)
            {
                polarityFlips++;
                continue;
            }

            if (locked.Zone == BlockLayoutZone.Header) { headerStrong++; strongHeaderChange = true; }
            else if (locked.Zone == BlockLayoutZone.Footer) leftStrong++;
            else if (locked.Zone == BlockLayoutZone.Sidebar) rightStrong++;
        }

        if (changedFlags != null)
            return ClassifyChangedSignatures(lockedSigs, changedFlags, changedCount, comparedCount, strongHeaderChange,
                headerChanged, headerStrong, polarityFlips, leftChanged, leftStrong, rightChanged, rightStrong);

        // Every compared signature matched, so the surface is Stable. comparedCount is reported in
        // the third slot.
        if (comparedCount >= 1)
            return new ScreenStabilitySnapshot(SurfaceStabilityStatus.Stable, 0, comparedCount, null, default);
        return new ScreenStabilitySnapshot(SurfaceStabilityStatus.Unknown, 0, 0, null, default);
    }

    /// <summary>
    /// A stricter pass than AnalyzeSurface. It compares only large blocks when any exist, uses the
    /// 2D cell hash when the locked block has enough structure, and tries shifted positions before
    /// counting a change. The result is Settling with the change flags when anything changed and
    /// Unknown when nothing did.
    /// </summary>
    public static ScreenStabilitySnapshot MatchLockedSignatures(ReadOnlySpan<byte> bgra, int width, int height, int stride, LockedSignature[] lockedSigs)
    {
        // Unusable input reports every signature as changed (lockedSigs.Length) with 1 in the
        // third slot.
        if (width < 32 || height < 24 || bgra.IsEmpty || lockedSigs.Length == 0)
            return new ScreenStabilitySnapshot(SurfaceStabilityStatus.Settling, lockedSigs.Length, 1, null, default);

        int rowStride = stride > 0 ? stride : width * 4;
        int largeCount = 0;
        for (int i = 0; i < lockedSigs.Length; i++)
        {
            NormalizedRect bounds = lockedSigs[i].EraseBounds;
            // The same size gate as ComputeSignature uses for cell hashes, so large blocks are the
            // ones that can carry one.
            if (bounds.Width >= 0.1 && bounds.Height >= 0.08) largeCount++;
        }
        // If at least one large block exists, small blocks are ignored entirely. Otherwise every
        // block is compared.
        bool largeOnly = largeCount > 0;

        int comparedCount = 0, changedCount = 0, strongCount = 0;
        bool[]? changedFlags = null;
        for (int i = 0; i < lockedSigs.Length; i++)
        {
            LockedSignature locked = lockedSigs[i];
            if (largeOnly && (locked.EraseBounds.Width < 0.1 || locked.EraseBounds.Height < 0.08)) continue;
            comparedCount++;

            LockedSignature current = ComputeSignature(bgra, width, height, rowStride, locked.EraseBounds);
            int lumaDelta = Math.Abs(current.MeanLuma - locked.MeanLuma);
            ulong diff = locked.PatternBits ^ current.PatternBits;
            int flipped = BitOperations.PopCount(diff);
            int kept = 64 - flipped;
            int minFlips = Math.Min(flipped, kept);
            int lowFlips = BitOperations.PopCount((uint)diff);
            int highFlips = flipped - lowFlips;
            int halfFlips = Math.Max(Math.Min(lowFlips, 32 - lowFlips), Math.Min(highFlips, 32 - highFlips));
            bool inverted = locked.ContrastSpan >= 24 && !(current.ContrastSpan > 12);
            // Fewer than 12 set bits across both hashes means too little structure, or no hash at
            // all, since blocks under the size gate keep zero hashes. The bit-pattern test is used
            // instead.
            bool hasCellHash = BitOperations.PopCount(locked.Cell2DHorizHash) + BitOperations.PopCount(locked.Cell2DVertHash) >= 12;
            // HammingDistance averages the two hash distances, rounding up. Distances of 5 and 8
            // give 7, which still matches.
            int cellDistance = hasCellHash
                ? HammingDistance((locked.Cell2DHorizHash, locked.Cell2DVertHash), (current.Cell2DHorizHash, current.Cell2DVertHash))
                : 0;
            bool matches = hasCellHash
                ? !inverted && cellDistance <= 7 && lumaDelta < 28
                : !inverted && minFlips < 16 && halfFlips < 12 && lumaDelta < 28;

            // A block that fails at its own position is retried at up to 28 small offsets before
            // it counts as changed.
            if (matches || IsShiftedMatch(bgra, width, height, rowStride, locked, hasCellHash)) continue;

            changedCount++;
            changedFlags ??= new bool[lockedSigs.Length];
            changedFlags[i] = true;
            // A change counts as strong when the block's detail flattened or its mean luma moved
            // by 42 or more.
            if (inverted || lumaDelta >= 42) strongCount++;
        }

        // No changes, or nothing compared, gives Unknown rather than Stable. The strong count goes
        // in the third slot.
        if (changedCount == 0 || comparedCount == 0)
            return new ScreenStabilitySnapshot(SurfaceStabilityStatus.Unknown, 0, 0, null, default);
        return new ScreenStabilitySnapshot(SurfaceStabilityStatus.Settling, changedCount, strongCount, changedFlags, default);
    }

    /// <summary>
    /// Offsets are fixed pixel distances (4, 5, 8, 9 and 12) converted to normalized units against
    /// at least 640x360. At 1920 wide, 4/1920 of the width is 4 pixels. At 320 wide, 4/640 of the
    /// width is 2 pixels. Offsets run from nearest to farthest, and the first match ends the
    /// search.
    /// </summary>
    private static bool IsShiftedMatch(ReadOnlySpan<byte> bgra, int width, int height, int stride, LockedSignature locked, bool useCellHash)
    {
        double scaleX = Math.Max(640d, width);
        double scaleY = Math.Max(360d, height);
        double near = 4d / scaleX, nearY = 4d / scaleY;
        double mid = 8d / scaleX, midY = 8d / scaleY;
        double far = 12d / scaleX, farY = 12d / scaleY;
        double diag = 5d / scaleX, diagY = 5d / scaleY;
        double wide = 9d / scaleX, wideY = 9d / scaleY;
        (double X, double Y)[] offsets =
        {
            (-near, 0), (near, 0), (0, -nearY), (0, nearY),
            (-diag, -diagY), (diag, -diagY), (-diag, diagY), (diag, diagY),
            (-mid, 0), (mid, 0), (0, -midY), (0, midY),
            (-mid, -nearY), (mid, -nearY), (-mid, nearY), (mid, nearY),
            (-near, -midY), (near, -midY), (-near, midY), (near, midY),
            (-wide, -wideY), (wide, -wideY), (-wide, wideY), (wide, wideY),
            (-far, 0), (far, 0), (0, -farY), (0, farY),
        };

        NormalizedRect bounds = locked.EraseBounds;
        for (int i = 0; i < offsets.Length; i++)
        {
            // Clamping keeps the shifted rect inside the frame without changing its size. A block
            // touching an edge therefore retests its edge position for offsets pointing outward.
            var shifted = new NormalizedRect(
                Math.Clamp(bounds.X + offsets[i].X, 0d, Math.Max(0d, 1d - bounds.Width)),
                Math.Clamp(bounds.Y + offsets[i].Y, 0d, Math.Max(0d, 1d - bounds.Height)),
                bounds.Width, bounds.Height);
            LockedSignature current = ComputeSignature(bgra, width, height, stride, shifted);
            // A candidate whose contrast collapsed is skipped rather than matched.
            if (locked.ContrastSpan >= 24 && current.ContrastSpan <= 12) continue;

            ulong diff = locked.PatternBits ^ current.PatternBits;
            int flipped = BitOperations.PopCount(diff);
            int kept = 64 - flipped;
            int minFlips = Math.Min(flipped, kept);
            int lowFlips = BitOperations.PopCount((uint)diff);
            int highFlips = flipped - lowFlips;
            int halfFlips = Math.Max(Math.Min(lowFlips, 32 - lowFlips), Math.Min(highFlips, 32 - highFlips));
            int lumaDelta = Math.Abs(current.MeanLuma - locked.MeanLuma);
            // The cell-hash tolerance here is 8, one more than the unshifted test in
            // MatchLockedSignatures allows.
            if (useCellHash)
            {
                if (lumaDelta < 28 && HammingDistance((locked.Cell2DHorizHash, locked.Cell2DVertHash), (current.Cell2DHorizHash, current.Cell2DVertHash)) <= 8)
                    return true;
            }
            else if (minFlips < 16 && halfFlips < 12 && lumaDelta < 28)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Used by AnalyzeSurface for small signature sets. Normally only the first 9 offsets are
    /// tried: the unshifted position and the eight 3-pixel neighbours. In bright-ink mode all 17
    /// are tried, including 6- and 8-pixel shifts along the axes.
    /// </summary>
    private static bool IsNearbyMatch(ReadOnlySpan<byte> bgra, int width, int height, int stride, LockedSignature locked)
    {
        double scaleX = Math.Max(640d, width);
        double scaleY = Math.Max(360d, height);
        double near = 3d / scaleX, nearY = 3d / scaleY;
        double mid = 6d / scaleX, midY = 6d / scaleY;
        double far = 8d / scaleX, farY = 8d / scaleY;
        (double X, double Y)[] offsets =
        {
            (0, 0), (-near, 0), (near, 0), (0, -nearY), (0, nearY),
            (-near, -nearY), (near, -nearY), (-near, nearY), (near, nearY),
            (-mid, 0), (mid, 0), (0, -midY), (0, midY),
            (-far, 0), (far, 0), (0, -farY), (0, farY),
        };

        NormalizedRect bounds = locked.EraseBounds;
        // Bright-ink mode needs a small, high-contrast block: a span of 65 or more, 4-65% of
        // samples at luma 185 or above, a rect at most 0.22 x 0.09, and at least 6 band columns
        // containing a bright sample.
        bool brightInkMode = locked.ContrastSpan >= 65
            && locked.BrightInkPercent >= 4 && locked.BrightInkPercent <= 65
            && bounds.Width <= 0.22 && bounds.Height <= 0.09
            && BitOperations.PopCount(locked.BrightInkBits) >= 6;

        int count = brightInkMode ? offsets.Length : 9;
        for (int i = 0; i < count; i++)
        {
            var shifted = new NormalizedRect(
                Math.Clamp(bounds.X + offsets[i].X, 0d, Math.Max(0d, 1d - bounds.Width)),
                Math.Clamp(bounds.Y + offsets[i].Y, 0d, Math.Max(0d, 1d - bounds.Height)),
                bounds.Width, bounds.Height);
            LockedSignature current = ComputeSignature(bgra, width, height, stride, shifted);
            // Offsets where the block's detail has flattened are skipped.
            if (locked.ContrastSpan >= 26 && current.ContrastSpan <= 14) continue;

            ulong diff = locked.PatternBits ^ current.PatternBits;
            int flipped = BitOperations.PopCount(diff);
            int kept = 64 - flipped;
            int minFlips = Math.Min(flipped, kept);
            int lowFlips = BitOperations.PopCount((uint)diff);
            int highFlips = flipped - lowFlips;
            int halfFlips = Math.Max(Math.Min(lowFlips, 32 - lowFlips), Math.Min(highFlips, 32 - highFlips));
            int lumaDelta = Math.Abs(current.MeanLuma - locked.MeanLuma);
            // The bit-pattern test skips index 0, the unshifted position AnalyzeSurface already
            // judged. The luma clause passes unless all three of a large luma move, 15 or more
            // flips and 17 or more matches hold together.
            if (i > 0 && minFlips < 15 && halfFlips < 11 && (lumaDelta < 28 || flipped < 15 || kept < 17))
                return true;
            // The bright-ink test can accept any offset, including the unshifted one. The share of
            // bright samples must stay within a band around the locked value, and at most 10
            // bright-column bits may differ. A locked share of 20% accepts 10-50%.
            if (brightInkMode && current.ContrastSpan >= 52
                && current.BrightInkPercent >= Math.Max(3, locked.BrightInkPercent * 50 / 100)
                && current.BrightInkPercent <= Math.Min(80, locked.BrightInkPercent * 2 + 10)
                && BitOperations.PopCount(locked.BrightInkBits ^ current.BrightInkBits) <= 10)
                return true;
        }
        return false;
    }

    /// <summary>
    /// With 6 or more signatures, the order of checks matters: whole-screen Settling first, then
    /// header-led, left-side and right-side patterns that mark every signature in the affected zone
    /// and return a fixed band, and finally a padded box around the changed blocks.
    /// </summary>
    private static ScreenStabilitySnapshot ClassifyChangedSignatures(LockedSignature[] lockedSigs, bool[] changedFlags, int changedCount, int comparedCount, bool strongHeaderChange,
        int headerChanged, int headerStrong, int polarityFlips, int leftChanged, int leftStrong, int rightChanged, int rightStrong)
    {
        int middleChanged = leftChanged + rightChanged;
        int middleStrong = leftStrong + rightStrong;

        // With fewer than 6 signatures, a strong header change, two or more changes, or a set of
        // at most two signatures means Settling with no area. Otherwise the status is Unstable
        // with a box around the changed blocks.
        if (lockedSigs.Length < 6)
        {
            bool wholeScreen = strongHeaderChange || changedCount >= 2 || !(lockedSigs.Length > 2);
            return new ScreenStabilitySnapshot(
                wholeScreen ? SurfaceStabilityStatus.Settling : SurfaceStabilityStatus.Unstable,
                changedCount, comparedCount, changedFlags,
                wholeScreen ? default : BoundsOfChanged(lockedSigs, changedFlags));
        }

        // A header burst needs at least two strong header changes making up at least 25% of header
        // changes. For example, 2 strong out of 8 changed gives 200 >= 200.
        bool headerBurst = headerChanged >= 2 && headerStrong >= 2 && headerStrong * 100 >= headerChanged * 25;
        // At least 45% of left and right changes must be strong, with at least two changes in
        // those zones.
        bool middleMostlyStrong = middleChanged >= 2 && middleStrong * 100 >= middleChanged * 45;

        // Broad change is Settling. With 10 signatures and fewer than 2 header changes, 5 changes
        // qualify (500 >= 420). Otherwise it takes 6 (600 >= 550).
        if ((headerBurst && middleStrong >= 1)
            || (headerChanged < 2 && changedCount * 100 >= lockedSigs.Length * 42)
            || changedCount * 100 >= lockedSigs.Length * 55)
            return new ScreenStabilitySnapshot(SurfaceStabilityStatus.Settling, changedCount, comparedCount, changedFlags, default);

        // Header blocks changed but mostly weakly while the middle changed strongly. Every left
        // and right signature is flagged, and the band from y 0.18 to 0.90 across the full width
        // is returned.
        if (headerChanged >= 2 && headerStrong <= 1 && ((polarityFlips >= 1 && middleStrong >= 1) || middleMostlyStrong))
        {
            for (int i = 0; i < lockedSigs.Length; i++)
            {
                BlockLayoutZone zone = lockedSigs[i].Zone;
                if (zone == BlockLayoutZone.Footer || zone == BlockLayoutZone.Sidebar)
                    changedFlags[i] = true;
            }
            return new ScreenStabilitySnapshot(SurfaceStabilityStatus.Unstable, changedCount, comparedCount, changedFlags, new NormalizedRect(0, 0.18, 1, 0.72));
        }

        // At least four left changes with at least 30% of them strong flag every left signature.
        // The area covers the left 54% of the band, or the full width if any right change was
        // strong.
        if (leftChanged >= 4 && leftStrong >= 2 && leftStrong * 100 >= leftChanged * 30)
        {
            for (int i = 0; i < lockedSigs.Length; i++)
                if (lockedSigs[i].Zone == BlockLayoutZone.Footer) changedFlags[i] = true;
            NormalizedRect area = rightStrong > 0 ? new NormalizedRect(0, 0.18, 1, 0.72) : new NormalizedRect(0, 0.18, 0.54, 0.72);
            return new ScreenStabilitySnapshot(SurfaceStabilityStatus.Unstable, changedCount, comparedCount, changedFlags, area);
        }

        // Strong changes only on the right flag every right signature and return the band from x
        // 0.47 to the right edge.
        if (leftStrong == 0 && headerStrong == 0 && rightStrong >= 1)
        {
            for (int i = 0; i < lockedSigs.Length; i++)
                if (lockedSigs[i].Zone == BlockLayoutZone.Sidebar) changedFlags[i] = true;
            return new ScreenStabilitySnapshot(SurfaceStabilityStatus.Unstable, changedCount, comparedCount, changedFlags, new NormalizedRect(0.47, 0.18, 0.53, 0.72));
        }

        return new ScreenStabilitySnapshot(SurfaceStabilityStatus.Unstable, changedCount, comparedCount, changedFlags, BoundsOfChanged(lockedSigs, changedFlags));
    }

    /// <summary>
    /// Boxes all flagged blocks, pads by 0.08 horizontally and 0.04 vertically, clamps to the
    /// frame, and enforces a minimum size of 0.12 x 0.08. A single block at (0.3, 0.5, 0.2, 0.05)
    /// gives (0.22, 0.46, 0.36, 0.13).
    /// </summary>
    private static NormalizedRect BoundsOfChanged(LockedSignature[] lockedSigs, bool[] changedFlags)
    {
        double minX = 1d, minY = 1d, maxX = 0d, maxY = 0d;
        bool any = false;
        // The loop stops at the shorter of the two arrays.
        for (int i = 0; i < lockedSigs.Length && i < changedFlags.Length; i++)
        {
            if (!changedFlags[i]) continue;
            NormalizedRect bounds = lockedSigs[i].EraseBounds;
            if (bounds.X < minX) minX = bounds.X;
            if (bounds.Y < minY) minY = bounds.Y;
            if (bounds.X + bounds.Width > maxX) maxX = bounds.X + bounds.Width;
            if (bounds.Y + bounds.Height > maxY) maxY = bounds.Y + bounds.Height;
            any = true;
        }
        // No flagged block gives the full frame.
        if (!any) return new NormalizedRect(0, 0, 1, 1);

        double left = Math.Max(0d, minX - 0.08);
        double top = Math.Max(0d, minY - 0.04);
        double right = Math.Min(1d, maxX + 0.08);
        double bottom = Math.Min(1d, maxY + 0.04);
        return new NormalizedRect(left, top, Math.Max(0.12, right - left), Math.Max(0.08, bottom - top));
    }

    /// <summary>
    /// Splits the rect into a 9x9 grid of cell means held at 16x scale, then sets one horizontal
    /// bit per cell brighter than its right neighbour, and one vertical bit per cell brighter than
    /// the one below, for the top-left 8x8 cells.
    /// </summary>
    public static (ulong Horizontal, ulong Vertical) ComputeCellPattern(ReadOnlySpan<byte> bgra, int width, int height, int stride, NormalizedRect rect)
    {
        int rowStride = stride > 0 ? stride : width * 4;
        // The origin is clamped at least two pixels inside the right and bottom edges.
        int x0 = Math.Clamp((int)Math.Round(rect.X * width), 0, Math.Max(0, width - 2));
        int y0 = Math.Clamp((int)Math.Round(rect.Y * height), 0, Math.Max(0, height - 2));
        // A minimum of 18 pixels gives each of the 9 cells at least 2 pixels across.
        int rectWidth = Math.Clamp((int)Math.Round(rect.Width * width), 18, width - x0);
        int rectHeight = Math.Clamp((int)Math.Round(rect.Height * height), 18, height - y0);
        // Only 81 cells are used. The buffer is per thread, and its contents are fully rewritten
        // before being read.
        int[] grid = _cellGridBuffer ??= new int[81];

        for (int row = 0; row < 9; row++)
        {
            int rowTop = y0 + row * rectHeight / 9;
            int rowBottom = y0 + (row + 1) * rectHeight / 9;
            int yStep = Math.Max(1, (rowBottom - rowTop) / 10);
            for (int col = 0; col < 9; col++)
            {
                int colLeft = x0 + col * rectWidth / 9;
                int colRight = x0 + (col + 1) * rectWidth / 9;
                int xStep = Math.Max(1, (colRight - colLeft) / 8);
                int sum = 0, samples = 0;
                for (int y = rowTop; y < rowBottom && y < height; y += yStep)
                {
                    int rowOffset = y * rowStride;
                    for (int x = colLeft; x < colRight && x < width; x += xStep)
                    {
                        int offset = rowOffset + (x << 2);
                        if (offset + 2 < bgra.Length)
                        {
                            sum += LumaAt(bgra, offset);
                            samples++;
                        }
                    }
                }
                // The x16 scale keeps fractional precision in integer form. The margin of 12 below
                // equals 0.75 luma levels.
                grid[row * 9 + col] = samples > 0 ? sum * 16 / samples : 0;
            }
        }

        ulong horizontal = 0, vertical = 0;
        int bit = 0;
        for (int row = 0; row < 8; row++)
        {
            int rowStart = row * 9, nextRowStart = (row + 1) * 9;
            for (int col = 0; col < 8; col++)
            {
                if (grid[rowStart + col] > grid[rowStart + col + 1] + 12) horizontal |= 1ul << bit;
                if (grid[rowStart + col] > grid[nextRowStart + col] + 12) vertical |= 1ul << bit;
                bit++;
            }
        }
        return (horizontal, vertical);
    }

    /// <summary>
    /// Adds the bit differences of both halves and halves the sum, rounding up. Differences of 4
    /// and 5 give 5.
    /// </summary>
    public static int HammingDistance((ulong, ulong) a, (ulong, ulong) b)
    {
        int first = BitOperations.PopCount(a.Item1 ^ b.Item1);
        int second = BitOperations.PopCount(a.Item2 ^ b.Item2);
        return (first + second + 1) >> 1;
    }

    /// <summary>
    /// An 8-row by 9-column grid of cell means, compared left to right only, fills 64 bits. The
    /// mean over all samples is returned alongside. Small frames or empty buffers return zeros.
    /// </summary>
    public static (ulong Bits, double MeanLuma) ComputeBrightnessPattern(ReadOnlySpan<byte> bgra, int width, int height, int stride, NormalizedRect rect)
    {
        if (bgra.IsEmpty || width < 16 || height < 16)
            return (0ul, 0d);

        int rowStride = stride > 0 ? stride : width * 4;
        int x0 = Math.Clamp((int)Math.Round(rect.X * width), 0, Math.Max(0, width - 2));
        int y0 = Math.Clamp((int)Math.Round(rect.Y * height), 0, Math.Max(0, height - 2));
        // Minimums of 9 and 8 pixels give every cell at least one pixel across.
        int rectWidth = Math.Clamp((int)Math.Round(rect.Width * width), 9, width - x0);
        int rectHeight = Math.Clamp((int)Math.Round(rect.Height * height), 8, height - y0);
        // Shares the per-thread grid buffer with ComputeCellPattern and uses its first 72 entries.
        int[] grid = _cellGridBuffer ??= new int[81];

        long total = 0;
        int totalSamples = 0;
        for (int row = 0; row < 8; row++)
        {
            int rowTop = y0 + row * rectHeight / 8;
            // Each row and column band is at least one pixel, even when integer division would
            // make it empty.
            int rowBottom = Math.Max(rowTop + 1, y0 + (row + 1) * rectHeight / 8);
            int yStep = Math.Max(1, (rowBottom - rowTop) / 4);
            for (int col = 0; col < 9; col++)
            {
                int colLeft = x0 + col * rectWidth / 9;
                int colRight = Math.Max(colLeft + 1, x0 + (col + 1) * rectWidth / 9);
                int xStep = Math.Max(1, (colRight - colLeft) / 4);
                int sum = 0, samples = 0;
                for (int y = rowTop; y < rowBottom && y < height; y += yStep)
                {
                    int rowOffset = y * rowStride;
                    for (int x = colLeft; x < colRight && x < width; x += xStep)
                    {
                        int offset = rowOffset + (x << 2);
                        if (offset + 2 < bgra.Length)
                        {
                            int luma = LumaAt(bgra, offset);
                            sum += luma;
                            samples++;
                            total += luma;
                            totalSamples++;
                        }
                    }
                }
                grid[row * 9 + col] = samples > 0 ? sum * 16 / samples : 0;
            }
        }

        ulong bits = 0;
        int bit = 0;
        for (int row = 0; row < 8; row++)
        {
            int rowStart = row * 9;
            for (int col = 0; col < 8; col++)
            {
                if (grid[rowStart + col] > grid[rowStart + col + 1] + 12) bits |= 1ul << bit;
                bit++;
            }
        }
        // The mean covers every sample in the rect, not the cell means, so uneven cell sizes
        // weight it by pixel count.
        double meanLuma = totalSamples > 0 ? (double)total / totalSamples : 0d;
        return (bits, meanLuma);
    }

    /// <summary>
    /// Samples 32 evenly spaced columns in two bands: from 1/8 down to the middle, and from the
    /// middle to 1/8 above the bottom. Each band column gives a mean and a bright flag. The means
    /// are turned into 64 pattern bits (upper band in bits 0-31, lower band in bits 32-63)
    /// alongside mean luma, contrast span, bright share and, for large rects, the cell hashes.
    /// </summary>
    private static LockedSignature ComputeSignature(ReadOnlySpan<byte> bgra, int width, int height, int stride, NormalizedRect rect)
    {
        int x0 = Math.Clamp((int)Math.Round(rect.X * width), 0, Math.Max(0, width - 2));
        int y0 = Math.Clamp((int)Math.Round(rect.Y * height), 0, Math.Max(0, height - 2));
        int rectWidth = Math.Clamp((int)Math.Round(rect.Width * width), 4, width - x0);
        int rectHeight = Math.Clamp((int)Math.Round(rect.Height * height), 4, height - y0);
        // For a 40-pixel-tall rect, the bands are rows 5-19 and 20-34 relative to the top. With
        // steps of 3, each gives 5 samples per column.
        int topY = y0 + Math.Max(0, rectHeight / 8);
        int midY = y0 + Math.Max(1, rectHeight / 2);
        // The lower band always gets at least one row.
        int bottomY = Math.Max(midY + 1, y0 + rectHeight - Math.Max(0, rectHeight / 8));
        int topStep = Math.Max(1, (midY - topY) / 4);
        int bottomStep = Math.Max(1, (bottomY - midY) / 4);

        // Holds the 32 upper and 32 lower column means. It is overwritten on each call, so only
        // values already copied into the returned struct survive.
        int[] buffer = _profileBuffer ??= new int[64];
        Span<int> upper = buffer.AsSpan(0, 32);
        Span<int> lower = buffer.AsSpan(32, 32);

        long lumaSum = 0;
        int samples = 0, brightSamples = 0;
        ulong brightBits = 0;
        int minLuma = 255, maxLuma = 0;
        for (int column = 0; column < 32; column++)
        {
            // Column 0 samples the left edge of the rect and column 31 its right edge (x0 +
            // rectWidth - 1).
            int x = Math.Clamp(x0 + column * (rectWidth - 1) / 31, 0, width - 1);

            int upperSum = 0, upperCount = 0, upperMax = 0;
            for (int y = topY; y < midY && y < height; y += topStep)
            {
                int offset = y * stride + (x << 2);
                if (offset + 2 < bgra.Length)
                {
                    int luma = LumaAt(bgra, offset);
                    upperSum += luma;
                    upperCount++;
                    if (luma > upperMax) upperMax = luma;
                    lumaSum += luma;
                    samples++;
                    // Luma 185 or above counts as bright. The same threshold sets the bright bits
                    // below.
                    if (luma >= 185) brightSamples++;
                    if (luma < minLuma) minLuma = luma;
                    if (luma > maxLuma) maxLuma = luma;
                }
            }
            upper[column] = upperCount > 0 ? upperSum / upperCount : 0;
            if (upperMax >= 185) brightBits |= 1ul << column;

            int lowerSum = 0, lowerCount = 0, lowerMax = 0;
            for (int y = midY; y < bottomY && y < height; y += bottomStep)
            {
                int offset = y * stride + (x << 2);
                if (offset + 2 < bgra.Length)
                {
                    int luma = LumaAt(bgra, offset);
                    lowerSum += luma;
                    lowerCount++;
                    if (luma > lowerMax) lowerMax = luma;
                    lumaSum += luma;
                    samples++;
                    if (luma >= 185) brightSamples++;
                    if (luma < minLuma) minLuma = luma;
                    if (luma > maxLuma) maxLuma = luma;
                }
            }
            lower[column] = lowerCount > 0 ? lowerSum / lowerCount : 0;
            if (lowerMax >= 185) brightBits |= 1ul << (32 + column);
        }

        // Luma never exceeds 255, so the mean and the span fit in a byte.
        int meanLuma = samples > 0 ? (int)(lumaSum / samples) : 0;
        byte brightPercent = samples > 0 ? (byte)Math.Clamp(brightSamples * 100 / samples, 0, 100) : (byte)0;

        // Each 8-column segment is thresholded against its own mean when it has enough contrast.
        ulong patternBits = 0;
        for (int segment = 0; segment < 4; segment++)
        {
            int start = segment * 8;
            int segmentSum = 0, segmentMin = 255, segmentMax = 0;
            for (int i = 0; i < 8; i++)
            {
                int top = upper[start + i];
                int bottom = lower[start + i];
                segmentSum += top + bottom;
                if (top < segmentMin) segmentMin = top;
                if (top > segmentMax) segmentMax = top;
                if (bottom < segmentMin) segmentMin = bottom;
                if (bottom > segmentMax) segmentMax = bottom;
            }
            // Each 8-column segment is thresholded by the mean of its 16 band values (sum >> 4)
            // when they span 16 or more. Otherwise it uses the whole rect's mean. A segment
            // summing to 1600 with span 40 uses 100. A flat segment uses the global mean, so small
            // noise does not scatter its bits.
            int threshold = segmentMax - segmentMin >= 16 ? segmentSum >> 4 : meanLuma;
            for (int i = 0; i < 8; i++)
            {
                int idx = start + i;
                if (upper[idx] > threshold) patternBits |= 1ul << idx;
                if (lower[idx] > threshold) patternBits |= 1ul << (32 + idx);
            }
        }

        ulong horizontalHash = 0, verticalHash = 0;
        // Cell hashes are computed only for rects at least 0.1 wide and 0.08 tall. Smaller blocks
        // keep zero hashes.
        if (rect.Width >= 0.1 && rect.Height >= 0.08)
            (horizontalHash, verticalHash) = ComputeCellPattern(bgra, width, height, stride, rect);

        // With no samples, minLuma stays 255 and maxLuma 0, so the span clamps to 0.
        return new LockedSignature(rect, patternBits, (byte)meanLuma, (byte)Math.Max(0, maxLuma - minLuma), ClassifyZone(rect),
            brightPercent, brightBits, horizontalHash, verticalHash);
    }

    /// <summary>
    /// Averages 65 evenly spaced rows across the rect and sets bit r when row r is brighter than
    /// row r + 1, giving a 64-bit vertical brightness-step profile.
    /// </summary>
    public static ulong ComputeRowPattern(ReadOnlySpan<byte> bgra, int width, int height, int stride, NormalizedRect rect)
    {
        int rowStride = stride > 0 ? stride : width * 4;
        int x0 = Math.Clamp((int)Math.Round(rect.X * width), 0, Math.Max(0, width - 2));
        int y0 = Math.Clamp((int)Math.Round(rect.Y * height), 0, Math.Max(0, height - 2));
        int rectWidth = Math.Clamp((int)Math.Round(rect.Width * width), 8, width - x0);
        int rectHeight = Math.Clamp((int)Math.Round(rect.Height * height), 8, height - y0);
        // The outer 1/12 on each side is skipped. A 120-pixel-wide rect samples from x0+10 to
        // x0+110 in steps of 6, which is 17 columns per row.
        int xStart = x0 + Math.Max(1, rectWidth / 12);
        int xEnd = x0 + Math.Max(xStart - x0 + 1, rectWidth - rectWidth / 12);
        int xStep = Math.Max(1, (xEnd - xStart) / 16);
        // 65 entries give 64 adjacent comparisons. The buffer is per thread and fully rewritten on
        // each call.
        Span<int> profile = _rowProfileBuffer ??= new int[65];

        for (int row = 0; row < 65; row++)
        {
            // Row 0 samples the top of the rect and row 64 its last row. Clamping keeps every row
            // inside the frame.
            int rowOffset = Math.Clamp(y0 + row * (rectHeight - 1) / 64, 0, height - 1) * rowStride;
            int sum = 0, samples = 0;
            for (int x = xStart; x <= xEnd; x += xStep)
            {
                int offset = rowOffset + (x << 2);
                if (offset + 2 < bgra.Length)
                {
                    sum += LumaAt(bgra, offset);
                    samples++;
                }
            }
            profile[row] = samples > 0 ? sum / samples : 0;
        }

        ulong bits = 0;
        for (int row = 0; row < 64; row++)
            if (profile[row] > profile[row + 1]) bits |= 1ul << row;
        return bits;
    }

    /// <summary>
    /// An 8x8 grid of cell centres at odd sixteenths of the rect. A bit is set when the peak
    /// gradient near that centre reaches 22, so this records where edges are rather than
    /// brightness.
    /// </summary>
    public static ulong ComputeColumnPattern(ReadOnlySpan<byte> bgra, int width, int height, int stride, NormalizedRect rect)
    {
        int rowStride = stride > 0 ? stride : width * 4;
        int x0 = Math.Clamp((int)Math.Round(rect.X * width), 1, Math.Max(1, width - 3));
        int y0 = Math.Clamp((int)Math.Round(rect.Y * height), 1, Math.Max(1, height - 3));
        int rectWidth = Math.Clamp((int)Math.Round(rect.Width * width), 8, width - x0 - 1);
        int rectHeight = Math.Clamp((int)Math.Round(rect.Height * height), 8, height - y0 - 1);
        // The search window is a twelfth of the rect in each direction, but never under 2 pixels.
        int radiusY = Math.Max(2, rectHeight / 12);

        ulong bits = 0;
        int bit = 0;
        for (int row = 0; row < 8; row++)
        {
            // Centres at (2k+1)/16. For an 80-pixel-tall rect, these are offsets 5, 15, ..., 75.
            int centerY = y0 + (row * 2 + 1) * rectHeight / 16;
            for (int col = 0; col < 8; col++)
            {
                int centerX = x0 + (col * 2 + 1) * rectWidth / 16;
                int radiusX = Math.Max(2, rectWidth / 12);
                if (PeakGradient(bgra, rowStride, centerX, centerY, radiusX, radiusY, width, height) >= 22)
                    bits |= 1ul << bit;
                bit++;
            }
        }
        return bits;
    }

    /// <summary>
    /// Compares a block's current mean luma, row profile and edge grid with locked values and picks
    /// a status. Order matters: the first rule that fits decides.
    /// </summary>
    public static SurfaceStabilityStatus ClassifyBlockChange(ReadOnlySpan<byte> bgra, int width, int height, int stride, NormalizedRect rect,
        ulong lockedRowPattern, ulong lockedColumnPattern, double lockedMeanLuma)
    {
        int rowStride = stride > 0 ? stride : width * 4;
        double meanLuma = MeanLumaInRect(bgra, width, height, rowStride, rect);
        ulong rowPattern = ComputeRowPattern(bgra, width, height, rowStride, rect);
        ulong columnPattern = ComputeColumnPattern(bgra, width, height, rowStride, rect);
        int rowDiff = BitOperations.PopCount(lockedRowPattern ^ rowPattern);
        int columnDiff = BitOperations.PopCount(lockedColumnPattern ^ columnPattern);
        double lumaDelta = Math.Abs(meanLuma - lockedMeanLuma);

        // 16 or more of the 64 edge cells differing means Settling, whatever the luma did.
        if (columnDiff >= 16) return SurfaceStabilityStatus.Settling;
        if (lumaDelta >= 18d && rowDiff >= 18) return SurfaceStabilityStatus.Settling;
        // A row difference of 18 or more means Settling when luma moved by at least 18 or by less
        // than 12. A luma move of 12 to just under 18 falls through to the later rules.
        if (lumaDelta < 12d && rowDiff >= 18) return SurfaceStabilityStatus.Settling;
        // A large luma shift with the edge grid mostly intact gives Unknown rather than Stable.
        if (lumaDelta >= 22d && columnDiff <= 10) return SurfaceStabilityStatus.Unknown;
        return SurfaceStabilityStatus.Stable;
    }

    /// <summary>
    /// Averages up to about 16 samples per axis, with steps of at least 2 pixels. The rect is
    /// clamped so it always covers at least one pixel in each direction.
    /// </summary>
    public static double MeanLumaInRect(ReadOnlySpan<byte> bgra, int width, int height, int stride, NormalizedRect rect)
    {
        int rowStride = stride > 0 ? stride : width * 4;
        int x0 = Math.Clamp((int)Math.Round(rect.X * width), 0, Math.Max(0, width - 1));
        int y0 = Math.Clamp((int)Math.Round(rect.Y * height), 0, Math.Max(0, height - 1));
        int x1 = Math.Clamp((int)Math.Round((rect.X + rect.Width) * width), x0 + 1, width);
        int y1 = Math.Clamp((int)Math.Round((rect.Y + rect.Height) * height), y0 + 1, height);
        int yStep = Math.Max(2, (y1 - y0) / 16);
        int xStep = Math.Max(2, (x1 - x0) / 16);

        long sum = 0;
        int samples = 0;
        for (int y = y0; y < y1; y += yStep)
        {
            int rowOffset = y * rowStride;
            for (int x = x0; x < x1; x += xStep)
            {
                int offset = rowOffset + (x << 2);
                if (offset + 2 < bgra.Length)
                {
                    sum += LumaAt(bgra, offset);
                    samples++;
                }
            }
        }
        return samples > 0 ? (double)sum / samples : 0d;
    }

    /// <summary>
    /// Returns the largest |luma - right| + |luma - below| over a sparse window of roughly radius
    /// pixels starting half a radius before the centre. Returns 0 when no sample fits in the
    /// buffer.
    /// </summary>
    private static int PeakGradient(ReadOnlySpan<byte> bgra, int stride, int centerX, int centerY, int radiusX, int radiusY, int width, int height)
    {
        int best = 0;
        int xStep = Math.Max(1, radiusX / 3);
        int yStep = Math.Max(1, radiusY / 3);
        // The window is clamped to stay at least one pixel inside each frame edge, so the right
        // and below neighbours exist.
        int xStart = Math.Clamp(centerX - radiusX / 2, 1, Math.Max(1, width - 3));
        int xEnd = Math.Clamp(xStart + radiusX, xStart + 1, width - 2);
        int yStart = Math.Clamp(centerY - radiusY / 2, 1, Math.Max(1, height - 3));
        int yEnd = Math.Clamp(yStart + radiusY, yStart + 1, height - 2);

        for (int y = yStart; y <= yEnd; y += yStep)
        {
            int rowOffset = y * stride;
            int nextRowOffset = (y + 1) * stride;
            for (int x = xStart; x <= xEnd; x += xStep)
            {
                int here = rowOffset + (x << 2);
                int right = rowOffset + ((x + 1) << 2);
                int below = nextRowOffset + (x << 2);
                if (below + 2 < bgra.Length && right + 2 < bgra.Length)
                {
                    int luma = LumaAt(bgra, here);
                    int gradient = Math.Abs(luma - LumaAt(bgra, right)) + Math.Abs(luma - LumaAt(bgra, below));
                    if (gradient > best) best = gradient;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Pixels are in B, G, R order. The weights add up to 256, so the shift gives 0..255. White
    /// gives 255. Pure green (0, 255, 0) gives 150 * 255 &gt;&gt; 8 = 149. Callers check offset + 2
    /// against the buffer length first.
    /// </summary>
    private static int LumaAt(ReadOnlySpan<byte> bgra, int offset)
        => (77 * bgra[offset + 2] + 150 * bgra[offset + 1] + 29 * bgra[offset]) >> 8;

    /// <summary>
    /// Floors the start edge and ceilings the end edge, so any tile the rect touches is included. X
    /// 0.25 with width 0.5 gives columns 4-11. Y 0.5 with height 0.2 gives rows 4-6. A zero-size
    /// rect still yields one tile, because the end is clamped to be no less than the start.
    /// </summary>
    private static (int MinCol, int MinRow, int MaxCol, int MaxRow) ToTileRange(NormalizedRect rect)
    {
        int minCol = Math.Clamp((int)Math.Floor(rect.X * 16d), 0, 15);
        int minRow = Math.Clamp((int)Math.Floor(rect.Y * 9d), 0, 8);
        int maxCol = Math.Clamp((int)Math.Ceiling((rect.X + rect.Width) * 16d) - 1, minCol, 15);
        int maxRow = Math.Clamp((int)Math.Ceiling((rect.Y + rect.Height) * 9d) - 1, minRow, 8);
        return (minCol, minRow, maxCol, maxRow);
    }

    /// <summary>
    /// An immutable fingerprint of one text block at lock time, holding its bounds, pattern bits,
    /// brightness statistics, zone and optional cell hashes. Fields left at their defaults (zone
    /// Footer, zero bright data and zero hashes) make the cell-hash and bright-ink checks skip the
    /// signature.
    /// </summary>
    public readonly struct LockedSignature
    {
        private readonly NormalizedRect _eraseBounds;
        private readonly ulong _patternBits;
        private readonly byte _meanLuma, _contrastSpan;
        private readonly BlockLayoutZone _zone;
        private readonly byte _brightInkPercent;
        private readonly ulong _brightInkBits, _cell2DHorizHash, _cell2DVertHash;
        public LockedSignature(NormalizedRect eraseBounds, ulong patternBits, byte meanLuma, byte contrastSpan, BlockLayoutZone zone = BlockLayoutZone.Footer, byte brightInkPercent = 0, ulong brightInkBits = 0, ulong cell2DHorizHash = 0, ulong cell2DVertHash = 0)
        { _eraseBounds = eraseBounds; _patternBits = patternBits; _meanLuma = meanLuma; _contrastSpan = contrastSpan; _zone = zone; _brightInkPercent = brightInkPercent; _brightInkBits = brightInkBits; _cell2DHorizHash = cell2DHorizHash; _cell2DVertHash = cell2DVertHash; }
        public NormalizedRect EraseBounds => _eraseBounds; public ulong PatternBits => _patternBits; public byte MeanLuma => _meanLuma;
        public byte ContrastSpan => _contrastSpan; public BlockLayoutZone Zone => _zone;
        public byte BrightInkPercent => _brightInkPercent; public ulong BrightInkBits => _brightInkBits; public ulong Cell2DHorizHash => _cell2DHorizHash;
        public ulong Cell2DVertHash => _cell2DVertHash;
    }
}
