/*
 * Renders translated text blocks onto a screen overlay in two ways. Flat surfaces are drawn
 * straight into a DrawingContext. The first Curved surface is drawn to an offscreen bitmap, warped
 * through a perspective homography onto its on-screen quad, and shown in a WPF Image. Present
 * decides each call whether to reuse the committed bitmap and only move its TranslateTransform,
 * wait for an identical job already in flight, or render and warp anew, either inline or on a
 * thread-pool WarpJob that posts back to the UI dispatcher. A warpGeneration counter, bumped by
 * Reset, HideImage and each new job, makes stale jobs drop their output, and a fadeGeneration
 * counter does the same for superseded opacity animations.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;
using ScreenTranslation;
using static App.Composition.CaptureCardSource;

namespace App.Composition;

public sealed class TranslationOverlay
{
    /// <summary>
    /// Bitmap currently assigned to the image's Source; Commit reallocates it only when the pixel
    /// size changes, and HideImage sets it to null.
    /// </summary>
    private WriteableBitmap bitmap;
    /// <summary>
    /// Bumped with Interlocked by resets, hides and each new job; a WarpJob keeps the value it got
    /// at launch and discards its work as soon as the counter has moved on.
    /// </summary>
    private int warpGeneration;
    /// <summary>
    /// Scratch output shared by all warp jobs, guarded by warpLock; it only grows, and HideImage
    /// releases it.
    /// </summary>
    private byte[] warpBuffer = Array.Empty<byte>();
    private readonly object warpLock = new object();
    /// <summary>
    /// EpochId of the surface whose async warp is in flight, or -1 when none is pending.
    /// </summary>
    private long pendingEpochId = -1L;
    /// <summary>
    /// Content hash and pixel size of the last render started; with pendingEpochId they stop
    /// Present from launching the same job twice.
    /// </summary>
    private int lastContentHash;
    private int lastPixelWidth;
    private int lastPixelHeight;
    /// <summary>
    /// Latest sway offset in DIPs; an async commit reads these at commit time, so the transform
    /// gets the newest offset rather than the one from launch.
    /// </summary>
    private double swayX;
    private double swayY;
    /// <summary>
    /// Hash of the flat surfaces last drawn; the flag separates "no hash yet" from a real hash
    /// value.
    /// </summary>
    private int surfacesHash;
    private bool hasSurfacesHash;
    /// <summary>
    /// Identity and pixel size of what the bitmap currently shows; an epoch of -1 means nothing is
    /// committed.
    /// </summary>
    private long committedEpochId = -1L;
    private int committedContentHash;
    private int committedWidth;
    private int committedHeight;
    private bool isFadingIn;
    private bool isFadingOut;
    /// <summary>
    /// Each fade call takes a new value, and a Completed handler acts only if its value is still
    /// current.
    /// </summary>
    private int fadeGeneration;
    private double imageLeft;
    private double imageTop;
    /// <summary>
    /// Each typeface uses the same family fallback list and differs only in weight.
    /// </summary>
    private static readonly Typeface SemiBoldTypeface = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI, Segoe UI Emoji, Arial"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface RegularTypeface = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI, Segoe UI Emoji, Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface BoldTypeface = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI, Segoe UI Emoji, Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    /// <summary>
    /// Bracketed labels that DrawTextWithBadges replaces with drawn badges; lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> BadgeLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "\U0001f399\ufe0f", "\U0001f3a4", "🔈", "🔍", "\U0001f4be", "\U0001f44d", "\U0001f4a4", "\u26a0\ufe0f", "❤️", "✨",
        "\U0001f4d6", "\U0001f553", "\U0001f504", "\U0001f4e4", "⬆️", "↩", "\U0001f526", "👁️"
    };
    /// <summary>
    /// Frozen so these shared static brushes and pen can be used from any thread's drawing.
    /// </summary>
    private static readonly SolidColorBrush BadgeFill = CreateBrush(Color.FromRgb(248, 250, 252));
    private static readonly SolidColorBrush BadgeText = CreateBrush(Color.FromRgb(24, 24, 27));
    private static readonly Pen BadgeOutline = CreatePen(Color.FromRgb(24, 24, 27), 1.15);

    public bool IsFadingOut => isFadingOut;

    /// <summary>
    /// Cancels any running fade. Bumping fadeGeneration turns pending Completed handlers into
    /// no-ops, and clearing the animation lets the local Opacity value take effect.
    /// </summary>
    public void SetOpacity(UIElement element, double opacity)
    {
        isFadingIn = false;
        isFadingOut = false;
        fadeGeneration++;
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = opacity;
    }

    public void AnimateOpacity(UIElement element, bool animate)
    {
        // Without animation the element jumps to fully opaque, and the fade flags and generation
        // are left untouched.
        if (!animate)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1.0;
            return;
        }
        // The generation is bumped before the early returns, so any earlier animation's completion
        // handler is voided even when no new fade starts.
        int fadeId = ++fadeGeneration;
        if (isFadingIn || element.Opacity >= 0.99)
        {
            return;
        }
        // The start is capped at 0.95 so there is always some fade to run; for example, an opacity
        // of 0.98 passes the 0.99 test and animates from 0.95.
        double from = Math.Clamp(element.Opacity, 0.0, 0.95);
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = from;
        DoubleAnimation doubleAnimation = new DoubleAnimation(from, 1.0, TimeSpan.FromMilliseconds(170.0))
        {
            EasingFunction = new CubicEase
            {
                EasingMode = EasingMode.EaseOut
            }
        };
        // Only the newest fade-in may clear the flag, so a superseded animation finishing late
        // cannot mark a newer one as done.
        doubleAnimation.Completed += delegate
        {
            if (fadeGeneration == fadeId)
            {
                isFadingIn = false;
            }
        };
        isFadingIn = true;
        isFadingOut = false;
        element.BeginAnimation(UIElement.OpacityProperty, doubleAnimation);
    }

    public void FadeOutThen(UIElement element, Action onComplete)
    {
        // While a fade-out runs, further calls return at once and their onComplete is not called.
        if (isFadingOut)
        {
            return;
        }
        double from = Math.Clamp(element.Opacity, 0.0, 1.0);
        // An element that is already almost invisible gets its callback synchronously, with no
        // animation.
        if (from <= 0.02)
        {
            onComplete();
            return;
        }
        int fadeId = ++fadeGeneration;
        isFadingIn = false;
        isFadingOut = true;
        DoubleAnimation doubleAnimation = new DoubleAnimation(from, 0.0, TimeSpan.FromMilliseconds(130.0))
        {
            EasingFunction = new CubicEase
            {
                EasingMode = EasingMode.EaseIn
            }
        };
        doubleAnimation.Completed += delegate
        {
            // The callback runs only if no later fade or SetOpacity has replaced this animation in
            // the meantime.
            if (fadeGeneration == fadeId && isFadingOut)
            {
                onComplete();
            }
        };
        element.BeginAnimation(UIElement.OpacityProperty, doubleAnimation);
    }

    /// <summary>
    /// Invalidates in-flight warp jobs and forgets the hashes and epochs, but leaves the image and
    /// bitmap in place. The next Present therefore re-renders even for the same epoch, reusing the
    /// bitmap if the size matches.
    /// </summary>
    public void Reset()
    {
        Interlocked.Increment(ref warpGeneration);
        hasSurfacesHash = false;
        committedEpochId = -1L;
        pendingEpochId = -1L;
    }

    /// <summary>
    /// Same invalidation as Reset(), plus zeroing the stored hash and hiding the image through
    /// HideImage.
    /// </summary>
    public void Reset(Image image)
    {
        Interlocked.Increment(ref warpGeneration);
        hasSurfacesHash = false;
        surfacesHash = 0;
        pendingEpochId = -1L;
        HideImage(image);
    }

    /// <summary>
    /// Clears all committed and pending state so the next Present must render from scratch. The
    /// buffer swap waits on warpLock, so a job that is mid-warp finishes first and then sees the
    /// bumped generation and drops its result.
    /// </summary>
    public void HideImage(Image image)
    {
        committedEpochId = -1L;
        pendingEpochId = -1L;
        committedWidth = 0;
        committedHeight = 0;
        Interlocked.Increment(ref warpGeneration);
        image.Visibility = Visibility.Collapsed;
        image.Source = null;
        bitmap = null;
        lock (warpLock)
        {
            if (warpBuffer.Length != 0)
            {
                warpBuffer = Array.Empty<byte>();
            }
        }
    }

    /// <summary>
    /// True as soon as any surface is not Curved; an empty list gives false.
    /// </summary>
    public static bool HasTranslatedSurface(IReadOnlyList<ScreenSurface> surfaces)
    {
        for (int i = 0; i < surfaces.Count; i++)
        {
            if (surfaces[i].Kind != ScreenArSurfaceKind.Curved)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true when the flat surfaces hash differently from the last call. The first call
    /// always returns true, and an unchanged hash returns false so the caller can skip a redraw.
    /// </summary>
    public bool TryUpdateSurfacesHash(IReadOnlyList<ScreenSurface> surfaces, double width, double height, double scale)
    {
        int hash = ComputeSurfacesHash(surfaces, width, height, scale);
        if (hasSurfacesHash && surfacesHash == hash)
        {
            return false;
        }
        surfacesHash = hash;
        hasSurfacesHash = true;
        return true;
    }

    /// <summary>
    /// Curved surfaces are skipped here because they go through Present as a warped bitmap.
    /// </summary>
    public void DrawSurfaces(DrawingContext dc, IReadOnlyList<ScreenSurface> surfaces, double width, double height, double pixelsPerDip)
    {
        for (int i = 0; i < surfaces.Count; i++)
        {
            ScreenSurface surface = surfaces[i];
            if (surface.Kind != ScreenArSurfaceKind.Curved)
            {
                DrawTranslatedBlocks(dc, surface.Blocks, width, height, pixelsPerDip, surface.IsOfflineDocument);
            }
        }
    }

    /// <summary>
    /// Only the first Curved surface is shown. Returns true when the image was committed or moved
    /// during this call, and false when it was hidden, left as is, or handed to an async job whose
    /// commit is signalled through onAsyncWarpCommitted.
    /// </summary>
    public bool Present(IReadOnlyList<ScreenSurface> surfaces, Image image, TranslateTransform transform, double width, double height, double scale, Dispatcher uiDispatcher = null, Action onAsyncWarpCommitted = null)
    {
        ScreenSurface surface = FindChipSurface(surfaces);
        if (surface == null)
        {
            // The image is hidden only when something is showing or pending, so calls with nothing
            // to show stay cheap.
            if (bitmap != null || pendingEpochId >= 0 || image.Visibility == Visibility.Visible)
            {
                HideImage(image);
            }
            return false;
        }
        return Present(surface, image, transform, width, height, scale, uiDispatcher, onAsyncWarpCommitted);
    }

    private static ScreenSurface FindChipSurface(IReadOnlyList<ScreenSurface> surfaces)
    {
        for (int i = 0; i < surfaces.Count; i++)
        {
            if (surfaces[i].Kind == ScreenArSurfaceKind.Curved)
            {
                return surfaces[i];
            }
        }
        return null;
    }

    private bool Present(ScreenSurface surface, Image image, TranslateTransform transform, double width, double height, double scale, Dispatcher uiDispatcher, Action onAsyncWarpCommitted)
    {
        // Sway offsets arrive as fractions of the viewport and become DIPs for the
        // TranslateTransform.
        double offsetX = surface.SwayOffsetXNorm * width;
        double offsetY = surface.SwayOffsetYNorm * height;
        // Only text and source tier feed this hash, so a block that moves but keeps its text and
        // epoch keeps the committed bitmap.
        int contentHash = ComputeContentHash(surface.Blocks);
        double canonicalWidth = Math.Max(1.0, surface.CanonicalWidth);
        double canonicalHeight = Math.Max(1.0, surface.CanonicalHeight);
        // The source canvas is scaled to fit 1600x2000 and enlarged at most 2x. For a canonical
        // 400x300 the scale is min(2, 4, 6.67) = 2, giving 800x600; for 1000x1500 it is min(1.6,
        // 1.33) = 1.33, giving 1333x2000.
        double sourceScale = Math.Min(2.0, Math.Min(1600.0 / canonicalWidth, 2000.0 / canonicalHeight));
        // The clamps also enlarge tiny canvases to at least 320x400, whatever their aspect ratio.
        int sourceWidth = Math.Clamp((int)Math.Round(canonicalWidth * sourceScale), 320, 1600);
        int sourceHeight = Math.Clamp((int)Math.Round(canonicalHeight * sourceScale), 400, 2000);
        NormalizedQuad planeQuad = surface.PlaneQuad;
        NormalizedRect boundingRect = planeQuad.ToBoundingRect();
        // The quad's bounding box is padded by 2 DIPs on each side and clipped to the viewport;
        // with X = 0.1 on a 1000-DIP width, blockLeft is 98.
        double blockLeft = Math.Max(0.0, boundingRect.X * width - 2.0);
        double blockTop = Math.Max(0.0, boundingRect.Y * height - 2.0);
        double blockWidth = Math.Min(width - blockLeft, boundingRect.Width * width + 4.0);
        double blockHeight = Math.Min(height - blockTop, boundingRect.Height * height + 4.0);
        // The target size is in device pixels (DIPs times scale), clamped to 32..2400.
        int pixelWidth = Math.Clamp((int)Math.Ceiling(blockWidth * scale), 32, 2400);
        int pixelHeight = Math.Clamp((int)Math.Ceiling(blockHeight * scale), 32, 2400);
        if (!TryComputeWarp(surface.PlaneQuad, width, height, blockLeft, blockTop, scale, sourceWidth, sourceHeight, out var warp))
        {
            // A failed warp hides the image but keeps the bitmap and epochs, so a later valid quad
            // can commit again.
            image.Visibility = Visibility.Collapsed;
            return false;
        }
        // The same epoch, content and size are already being warped, so the image stays visible
        // and the call waits for that job.
        if (pendingEpochId == surface.EpochId && lastContentHash == contentHash && lastPixelWidth == pixelWidth && lastPixelHeight == pixelHeight)
        {
            image.Visibility = Visibility.Visible;
            return false;
        }
        // The bitmap already shows this epoch and content, so only the sway moves; nothing is
        // rendered.
        if (committedEpochId == surface.EpochId && committedContentHash == contentHash && bitmap != null)
        {
            transform.X = offsetX;
            transform.Y = offsetY;
            swayX = offsetX;
            swayY = offsetY;
            return true;
        }
        // Rendering stays on the calling thread because DrawingVisual and RenderTargetBitmap are
        // used here; only the pixel warp moves to the thread pool.
        byte[] sourcePixels = RenderSource(surface.Blocks, sourceWidth, sourceHeight, out var sourceStride, out var sourceLength);
        lastContentHash = contentHash;
        lastPixelWidth = pixelWidth;
        lastPixelHeight = pixelHeight;
        swayX = offsetX;
        swayY = offsetY;
        if (uiDispatcher != null && !uiDispatcher.HasShutdownStarted)
        {
            WarpJob job = new WarpJob
            {
                owner = this,
                dispatcher = uiDispatcher,
                scale = scale,
                image = image,
                transform = transform,
                onCommitted = onAsyncWarpCommitted,
                contentHash = contentHash,
                sourceWidth = sourceWidth,
                sourceHeight = sourceHeight,
                sourcePixels = sourcePixels,
                sourceStride = sourceStride,
                sourceLength = sourceLength,
                blockLeft = blockLeft,
                blockTop = blockTop,
                blockWidth = blockWidth,
                blockHeight = blockHeight,
                pixelWidth = pixelWidth,
                pixelHeight = pixelHeight,
                warp = warp
            };
            // The job takes the newly incremented generation, which makes every earlier job stale.
            job.epoch = Interlocked.Increment(ref warpGeneration);
            pendingEpochId = surface.EpochId;
            job.epochId = surface.EpochId;
            Task.Run(job.WarpAndCommit);
            return false;
        }
        // With no usable dispatcher the warp runs inline into a fresh array and commits
        // immediately.
        int stride = pixelWidth * 4;
        int length = stride * pixelHeight;
        byte[] pixels = new byte[length];
        ScreenArTextAnalyzer.WarpBilinear(sourcePixels.AsSpan(0, sourceLength), sourceWidth, sourceHeight, sourceStride, pixels.AsSpan(0, length), pixelWidth, pixelHeight, stride, warp);
        Commit(surface.EpochId, contentHash, pixels, pixelWidth, pixelHeight, stride, blockLeft, blockTop, blockWidth, blockHeight, offsetX, offsetY, scale, image, transform);
        return true;
    }

    /// <summary>
    /// Draws the blocks at pixelsPerDip 1 on a canvas of the source size. Block bounds are
    /// normalized, so they stretch to that canvas, and the result is copied out as premultiplied
    /// BGRA at 4 bytes per pixel.
    /// </summary>
    private byte[] RenderSource(IReadOnlyList<ScreenTextBlock> blocks, int width, int height, out int stride, out int length)
    {
        DrawingVisual drawingVisual = new DrawingVisual();
        using (DrawingContext dc = drawingVisual.RenderOpen())
        {
            DrawTranslatedBlocks(dc, blocks, width, height, 1.0);
        }
        RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(width, height, 96.0, 96.0, PixelFormats.Pbgra32);
        renderTargetBitmap.Render(drawingVisual);
        stride = width * 4;
        length = stride * height;
        byte[] pixels = new byte[length];
        renderTargetBitmap.CopyPixels(pixels, stride, 0);
        return pixels;
    }

    /// <summary>
    /// Converts the normalized quad corners to device pixels relative to the padded block's
    /// top-left. It fits a homography from the source rectangle to that quad and returns its
    /// inverse, which is what WarpBilinear receives. It returns false when the fit fails or the
    /// matrix cannot be inverted.
    /// </summary>
    private static bool TryComputeWarp(NormalizedQuad quad, double width, double height, double left, double top, double scale, int sourceWidth, int sourceHeight, out Homography warp)
    {
        double x0 = (quad.X0 * width - left) * scale;
        double y0 = (quad.Y0 * height - top) * scale;
        double x1 = (quad.X1 * width - left) * scale;
        double y1 = (quad.Y1 * height - top) * scale;
        double x2 = (quad.X2 * width - left) * scale;
        double y2 = (quad.Y2 * height - top) * scale;
        double x3 = (quad.X3 * width - left) * scale;
        double y3 = (quad.Y3 * height - top) * scale;
        if (!BubbleLayout.TryComputeHomographyCoarse(sourceWidth, sourceHeight, x0, y0, x1, y1, x2, y2, x3, y3, out var matrix))
        {
            warp = Homography.Identity;
            return false;
        }
        return matrix.TryInvert(out warp);
    }

    /// <summary>
    /// The bitmap's DPI is 96 times scale, so its DIP size matches the block; at scale 1.5 a
    /// 300-pixel width spans 200 DIPs. A new bitmap is created, and assigned to the image, only
    /// when there is none or the pixel size differs.
    /// </summary>
    private void Commit(long epochId, int contentHash, byte[] pixels, int pixelWidth, int pixelHeight, int stride, double left, double top, double width, double height, double offsetX, double offsetY, double scale, Image image, TranslateTransform transform)
    {
        if (bitmap == null || committedWidth != pixelWidth || committedHeight != pixelHeight)
        {
            bitmap = new WriteableBitmap(pixelWidth, pixelHeight, 96.0 * scale, 96.0 * scale, PixelFormats.Pbgra32, null);
            image.Source = bitmap;
        }
        committedWidth = pixelWidth;
        committedHeight = pixelHeight;
        bitmap.WritePixels(new Int32Rect(0, 0, pixelWidth, pixelHeight), pixels, stride, 0);
        committedEpochId = epochId;
        committedContentHash = contentHash;
        imageLeft = left;
        imageTop = top;
        Canvas.SetLeft(image, imageLeft);
        Canvas.SetTop(image, imageTop);
        image.Width = width;
        image.Height = height;
        transform.X = offsetX;
        transform.Y = offsetY;
        image.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Viewport size is rounded to whole DIPs and block bounds to thousandths, so sub-rounding
    /// jitter does not count as a change. Curved surfaces are excluded, and scale enters once for
    /// each flat surface.
    /// </summary>
    private static int ComputeSurfacesHash(IReadOnlyList<ScreenSurface> surfaces, double width, double height, double scale)
    {
        HashCode hashCode = default(HashCode);
        hashCode.Add((int)Math.Round(width));
        hashCode.Add((int)Math.Round(height));
        for (int i = 0; i < surfaces.Count; i++)
        {
            ScreenSurface surface = surfaces[i];
            if (surface.Kind == ScreenArSurfaceKind.Curved)
            {
                continue;
            }
            hashCode.Add((int)Math.Round(scale * 100.0));
            hashCode.Add(surface.Blocks.Count);
            for (int j = 0; j < surface.Blocks.Count; j++)
            {
                ScreenTextBlock block = surface.Blocks[j];
                // Blocks without renderable text still count through Blocks.Count but add nothing
                // else.
                if (block.HasRenderableText())
                {
                    hashCode.Add(block.TranslatedVi);
                    hashCode.Add(block.TrailingEmoji);
                    hashCode.Add((int)Math.Round(block.Bounds.X * 1000.0));
                    hashCode.Add((int)Math.Round(block.Bounds.Y * 1000.0));
                    hashCode.Add((int)Math.Round(block.Bounds.Width * 1000.0));
                    hashCode.Add((int)Math.Round(block.Bounds.Height * 1000.0));
                    hashCode.Add(block.Backdrop.TopLeft.R);
                    hashCode.Add(block.Backdrop.TopLeft.G);
                    hashCode.Add(block.Backdrop.TopLeft.B);
                    hashCode.Add(block.Backdrop.Foreground.R);
                    hashCode.Add(block.Backdrop.Foreground.G);
                    hashCode.Add(block.Backdrop.Foreground.B);
                }
            }
        }
        return hashCode.ToHashCode();
    }

    /// <summary>
    /// The hash depends on order, so the same texts in a different order hash differently.
    /// </summary>
    private static int ComputeContentHash(IReadOnlyList<ScreenTextBlock> blocks)
    {
        HashCode hashCode = default(HashCode);
        for (int i = 0; i < blocks.Count; i++)
        {
            hashCode.Add(blocks[i].TranslatedVi);
            hashCode.Add(blocks[i].SourceTier);
        }
        return hashCode.ToHashCode();
    }

    // The core's kinds as drawn here: Shape = UI code (short items of a row), Container = document
    // paragraph, Label = dialogue (in-game messages), Button = narration (merged paragraphs),
    // Image = sound effect; a Curved surface is the OCR chip drawn through its plane homography.
    public static void DrawTranslatedBlocks(DrawingContext dc, IReadOnlyList<ScreenTextBlock> blocks, double width, double height, double pixelsPerDip, bool isOfflineDocument = false)
    {
        // One font size for every Shape block in this list, so UI items on a row match; it is 0
        // when the list has none.
        double uiCodeFontSize = ComputeUiCodeFontSize(blocks, width, height, pixelsPerDip);
        for (int i = 0; i < blocks.Count; i++)
        {
            ScreenTextBlock block = blocks[i];
            if (!block.HasRenderableText())
            {
                continue;
            }
            // An erase area counts only if it exceeds 0.0005 of the viewport on both axes; both
            // rectangles are at least 4 DIPs on each side.
            bool hasErase = !block.EraseBounds.IsEmpty && block.EraseBounds.Width > 0.0005 && block.EraseBounds.Height > 0.0005;
            Rect eraseRect = hasErase ? new Rect(block.EraseBounds.X * width, block.EraseBounds.Y * height, Math.Max(4.0, block.EraseBounds.Width * width), Math.Max(4.0, block.EraseBounds.Height * height)) : Rect.Empty;
            Rect textRect = new Rect(block.Bounds.X * width, block.Bounds.Y * height, Math.Max(4.0, block.Bounds.Width * width), Math.Max(4.0, block.Bounds.Height * height));
            bool isUiCode = block.BlockKind == ScreenArBlockKind.Shape;
            // Soft backdrops are drawn slightly translucent (alpha 230) with a 6-DIP corner
            // radius; the others are opaque with 2.5.
            bool softBackdrop = isUiCode || (isOfflineDocument && block.BlockKind == ScreenArBlockKind.Container);
            if (hasErase)
            {
                byte alpha = (byte)(softBackdrop ? 230u : 255u);
                LinearGradientBrush backdropBrush = CreateBackdropBrush(block.Backdrop, eraseRect, alpha);
                double radius = (softBackdrop ? 6.0 : 2.5);
                dc.DrawRoundedRectangle(backdropBrush, null, eraseRect, radius, radius);
            }
            SolidColorBrush foreground = new SolidColorBrush(Color.FromArgb(255, block.Backdrop.Foreground.R, block.Backdrop.Foreground.G, block.Backdrop.Foreground.B));
            foreground.Freeze();
            string text = ((!string.IsNullOrEmpty(block.TrailingEmoji)) ? (block.TranslatedVi + " " + block.TrailingEmoji) : block.TranslatedVi);
            // Text may wrap for dialogue, narration, UI code, or any block that allows more than
            // one line.
            bool multiLine = block.BlockKind == ScreenArBlockKind.Label || block.BlockKind == ScreenArBlockKind.Button || isUiCode || block.MaxLines > 1;
            Typeface typeface = (block.IsBold ? BoldTypeface : (isUiCode ? RegularTypeface : SemiBoldTypeface));
            TextAlignment textAlign = ToTextAlignment(block.TextAlign);
            double paddingX = (isUiCode ? 4.0 : 2.0);
            double paddingY = (isUiCode ? 2.0 : 1.0);
            double maxWidth = Math.Max(8.0, textRect.Width - paddingX * 2.0);
            double maxHeight = Math.Max(8.0, textRect.Height - paddingY * 2.0);
            // Small print is an Image-kind block or one whose top edge lies in the bottom 12% of
            // the viewport; it lets FitText shrink further.
            bool isSmallPrint = block.BlockKind == ScreenArBlockKind.Image || block.Bounds.Y >= 0.88;
            double lineHeightFactor = (isUiCode ? 1.3 : 1.26);
            FormattedText formattedText;
            if (isUiCode && uiCodeFontSize > 0.0)
            {
                formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, uiCodeFontSize, foreground, pixelsPerDip)
                {
                    TextAlignment = textAlign,
                    MaxTextWidth = maxWidth,
                    LineHeight = uiCodeFontSize * lineHeightFactor,
                    Trimming = TextTrimming.CharacterEllipsis
                };
            }
            else
            {
                // The size comes from the block's normalized glyph height. For 0.03 on a 1080-DIP
                // height with wrapping, that is 32.4 * 0.88 = 28.5, then clamped to 10.5..44.
                double fontSize = Math.Clamp(block.FontHeightNorm * height * (isUiCode ? 0.9 : (multiLine ? 0.88 : 0.78)), 10.5, 44.0);
                formattedText = FitText(text, typeface, fontSize, foreground, textAlign, maxWidth, maxHeight, multiLine, isSmallPrint, isUiCode, lineHeightFactor, pixelsPerDip);
            }
            double textX = textRect.X + paddingX;
            // UI code sits at the top plus padding. Wrapping text takes a quarter of the spare
            // height and single lines take half; for a 60-DIP rect and 40-DIP text, the offsets
            // are 5 and 10.
            double textY = ((!isUiCode) ? (multiLine ? (textRect.Y + Math.Max(0.0, (textRect.Height - formattedText.Height) * 0.25)) : (textRect.Y + Math.Max(0.0, (textRect.Height - formattedText.Height) * 0.5))) : (textRect.Y + paddingY));
            // The clip keeps ellipsis overflow and badges inside the backdrop and text area.
            Rect clipRect = (hasErase ? Rect.Union(eraseRect, textRect) : textRect);
            dc.PushClip(new RectangleGeometry(clipRect));
            DrawTextWithBadges(dc, formattedText, text, new Point(textX, textY), pixelsPerDip);
            dc.Pop();
        }
    }

    /// <summary>
    /// Bounds come from the viewport height; at 1080 the maximum is 15.98 and the minimum 10.58.
    /// Each Shape block shrinks the running size by 8% up to 12 times until it fits within 2%
    /// slack, so later blocks start from the smallest size found so far, and that smallest size is
    /// returned.
    /// </summary>
    private static double ComputeUiCodeFontSize(IReadOnlyList<ScreenTextBlock> blocks, double width, double height, double pixelsPerDip)
    {
        double maxFontSize = Math.Clamp(height * 0.0148, 11.5, 21.0);
        double minFontSize = Math.Clamp(height * 0.0098, 9.5, 14.5);
        double fontSize = maxFontSize;
        bool found = false;
        for (int i = 0; i < blocks.Count; i++)
        {
            ScreenTextBlock block = blocks[i];
            if (block.BlockKind != ScreenArBlockKind.Shape || !block.HasRenderableText())
            {
                continue;
            }
            found = true;
            double blockWidth = Math.Max(8.0, block.Bounds.Width * width);
            double blockHeight = Math.Max(8.0, block.Bounds.Height * height);
            double maxWidth = Math.Max(8.0, blockWidth - 8.0);
            double maxHeight = Math.Max(8.0, blockHeight - 4.0);
            string text = ((!string.IsNullOrEmpty(block.TrailingEmoji)) ? (block.TranslatedVi + " " + block.TrailingEmoji) : block.TranslatedVi);
            double fitSize = fontSize;
            for (int j = 0; j < 12; j++)
            {
                if (new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, RegularTypeface, fitSize, Brushes.Black, pixelsPerDip)
                {
                    TextAlignment = TextAlignment.Left,
                    MaxTextWidth = maxWidth,
                    LineHeight = fitSize * 1.3
                }.Height <= maxHeight * 1.02 || fitSize <= minFontSize)
                {
                    break;
                }
                fitSize = Math.Max(minFontSize, fitSize * 0.92);
            }
            if (fitSize < fontSize)
            {
                fontSize = fitSize;
            }
        }
        if (!found)
        {
            return 0.0;
        }
        return fontSize;
    }

    private static LinearGradientBrush CreateBackdropBrush(BackdropSample backdrop, Rect rect, byte alpha = byte.MaxValue)
    {
        LinearGradientBrush linearGradientBrush;
        // Boxes wider than 2.2 times their height get a left-to-right gradient averaged over each
        // side's corners, for example (200 + 101) >> 1 = 150. Other boxes get a diagonal from
        // top-left to bottom-right.
        if (rect.Width > rect.Height * 2.2)
        {
            RgbaColor topLeft = backdrop.TopLeft;
            RgbaColor bottomLeft = backdrop.BottomLeft;
            Color leftColor = Color.FromArgb(alpha, (byte)(topLeft.R + bottomLeft.R >> 1), (byte)(topLeft.G + bottomLeft.G >> 1), (byte)(topLeft.B + bottomLeft.B >> 1));
            RgbaColor topRight = backdrop.TopRight;
            RgbaColor bottomRight = backdrop.BottomRight;
            Color rightColor = Color.FromArgb(alpha, (byte)(topRight.R + bottomRight.R >> 1), (byte)(topRight.G + bottomRight.G >> 1), (byte)(topRight.B + bottomRight.B >> 1));
            linearGradientBrush = new LinearGradientBrush(leftColor, rightColor, new Point(0.0, 0.5), new Point(1.0, 0.5));
        }
        else
        {
            RgbaColor topLeft = backdrop.TopLeft;
            Color startColor = Color.FromArgb(alpha, topLeft.R, topLeft.G, topLeft.B);
            RgbaColor bottomRight = backdrop.BottomRight;
            Color endColor = Color.FromArgb(alpha, bottomRight.R, bottomRight.G, bottomRight.B);
            linearGradientBrush = new LinearGradientBrush(startColor, endColor, new Point(0.0, 0.0), new Point(1.0, 1.0));
        }
        linearGradientBrush.Freeze();
        return linearGradientBrush;
    }

    private static TextAlignment ToTextAlignment(ScreenArTextAlign align)
    {
        if (align == ScreenArTextAlign.Center)
        {
            return TextAlignment.Center;
        }
        if (align == ScreenArTextAlign.Right)
        {
            return TextAlignment.Right;
        }
        return TextAlignment.Left;
    }

    private static SolidColorBrush CreateBrush(Color color)
    {
        SolidColorBrush solidColorBrush = new SolidColorBrush(color);
        solidColorBrush.Freeze();
        return solidColorBrush;
    }

    private static Pen CreatePen(Color color, double thickness)
    {
        Pen pen = new Pen(CreateBrush(color), thickness);
        pen.Freeze();
        return pen;
    }

    private static void DrawTextWithBadges(DrawingContext dc, FormattedText formattedText, string text, Point origin, double pixelsPerDip)
    {
        // Text without '[' cannot hold a badge, so it is drawn directly.
        if (text.IndexOf('[') < 0)
        {
            dc.DrawText(formattedText, origin);
            return;
        }
        // Matching labels are made transparent but still take up layout, and each badge is then
        // painted over the gap they leave.
        List<(int Start, int Length, string Label)> badges = HideBadgeLabels(formattedText, text);
        dc.DrawText(formattedText, origin);
        if (badges == null)
        {
            return;
        }
        for (int i = 0; i < badges.Count; i++)
        {
            var (start, length, label) = badges[i];
            DrawBadge(dc, formattedText, origin, start, length, label, pixelsPerDip);
        }
    }

    /// <summary>
    /// Scans left to right for bracket pairs. Only contents of one or two UTF-16 chars found in
    /// BadgeLabels match, and the recorded range includes both brackets. An unmatched '[' ends the
    /// scan. The method changes formattedText and returns null when nothing matched.
    /// </summary>
    private static List<(int Start, int Length, string Label)> HideBadgeLabels(FormattedText formattedText, string text)
    {
        List<(int Start, int Length, string Label)> list = null;
        int position = 0;
        while (position < text.Length)
        {
            int open = text.IndexOf('[', position);
            if (open < 0)
            {
                break;
            }
            int close = text.IndexOf(']', open + 1);
            if (close < 0)
            {
                break;
            }
            int labelLength = close - open - 1;
            if (labelLength >= 1 && labelLength <= 2)
            {
                string label = text.Substring(open + 1, labelLength);
                if (BadgeLabels.Contains(label))
                {
                    if (list == null)
                    {
                        list = new List<(int Start, int Length, string Label)>();
                    }
                    list.Add((open, close - open + 1, label.ToUpperInvariant()));
                    formattedText.SetForegroundBrush(Brushes.Transparent, open, close - open + 1);
                }
            }
            position = close + 1;
        }
        return list;
    }

    /// <summary>
    /// Places the badge over the highlight bounds of the hidden range, at least 12 DIPs tall. A
    /// one-char label gets a circle; longer ones get a rounded rectangle at least 1.25 times its
    /// height wide. The label is centered in bold.
    /// </summary>
    private static void DrawBadge(DrawingContext dc, FormattedText formattedText, Point origin, int start, int length, string label, double pixelsPerDip)
    {
        Geometry geometry = formattedText.BuildHighlightGeometry(origin, start, length);
        if (geometry == null)
        {
            return;
        }
        Rect bounds = geometry.Bounds;
        if (bounds.IsEmpty)
        {
            return;
        }
        double badgeHeight = Math.Max(12.0, bounds.Height * 0.88);
        double badgeWidth = ((label.Length != 1) ? Math.Max(badgeHeight * 1.25, bounds.Width * 0.96) : badgeHeight);
        double centerX = bounds.X + bounds.Width * 0.5;
        double centerY = bounds.Y + bounds.Height * 0.52;
        if (label.Length == 1)
        {
            dc.DrawEllipse(BadgeFill, BadgeOutline, new Point(centerX, centerY), badgeHeight * 0.5, badgeHeight * 0.5);
        }
        else
        {
            Rect rect = new Rect(centerX - badgeWidth * 0.5, centerY - badgeHeight * 0.5, badgeWidth, badgeHeight);
            dc.DrawRoundedRectangle(BadgeFill, BadgeOutline, rect, badgeHeight * 0.32, badgeHeight * 0.32);
        }
        double fontSize = Math.Clamp(badgeHeight * (label.Length == 1 ? 0.64 : 0.56), 8.0, 26.0);
        FormattedText labelText = new FormattedText(label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, BoldTypeface, fontSize, BadgeText, pixelsPerDip);
        dc.DrawText(labelText, new Point(centerX - labelText.Width * 0.5, centerY - labelText.Height * 0.5));
    }

    /// <summary>
    /// Shrinks by 9% per step, for up to 10 steps, stopping once the text fits or reaches minSize.
    /// Single lines are measured unwrapped and must fit within 99% of the width; wrapped text may
    /// overshoot the height by 4%.
    /// </summary>
    private static FormattedText FitText(string text, Typeface typeface, double fontSize, Brush foreground, TextAlignment alignment, double maxWidth, double maxHeight, bool multiLine, bool isSmallPrint, bool isUiCode, double lineHeightFactor, double pixelsPerDip)
    {
        double size = fontSize;
        // The floor depends on the block type. For size 20 with wrapping it is max(9, 13.6) =
        // 13.6; as small print it is max(7.2, 10) = 10.
        double minSize = (isSmallPrint ? Math.Max(7.2, fontSize * 0.5) : (isUiCode ? Math.Max(8.5, fontSize * 0.62) : Math.Max(9.0, fontSize * (multiLine ? 0.68 : 0.64))));
        for (int i = 0; i < 10; i++)
        {
            if (!multiLine)
            {
                FormattedText measured = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, foreground, pixelsPerDip);
                if (measured.WidthIncludingTrailingWhitespace <= maxWidth * 0.99 || size <= minSize)
                {
                    return new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, foreground, pixelsPerDip)
                    {
                        TextAlignment = alignment,
                        MaxTextWidth = maxWidth,
                        MaxLineCount = 1,
                        Trimming = TextTrimming.CharacterEllipsis
                    };
                }
            }
            else
            {
                FormattedText wrapped = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, foreground, pixelsPerDip)
                {
                    TextAlignment = alignment,
                    MaxTextWidth = maxWidth,
                    LineHeight = size * lineHeightFactor,
                    Trimming = TextTrimming.CharacterEllipsis
                };
                if (wrapped.Height <= maxHeight * 1.04 || size <= minSize)
                {
                    return wrapped;
                }
            }
            size = Math.Max(minSize, size * 0.91);
        }
        // If the loop ends without returning, the text is built at minSize, limited to one line or
        // to 40 when wrapping, and trimmed with an ellipsis.
        FormattedText fallback = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, minSize, foreground, pixelsPerDip)
        {
            TextAlignment = alignment,
            MaxTextWidth = maxWidth,
            MaxLineCount = ((!multiLine) ? 1 : 40),
            Trimming = TextTrimming.CharacterEllipsis
        };
        if (multiLine)
        {
            fallback.LineHeight = minSize * lineHeightFactor;
        }
        return fallback;
    }

    /// <summary>
    /// A snapshot of everything the off-thread warp and the later UI-thread commit need, filled in
    /// on the UI thread before Task.Run.
    /// </summary>
    private sealed class WarpJob
    {
        public TranslationOverlay owner;
        public int epoch;
        public int pixelWidth;
        public int pixelHeight;
        public byte[] sourcePixels;
        public int sourceLength;
        public int sourceWidth;
        public int sourceHeight;
        public int sourceStride;
        public Homography warp;
        public Dispatcher dispatcher;
        public long epochId;
        public int contentHash;
        public double blockLeft;
        public double blockTop;
        public double blockWidth;
        public double blockHeight;
        public double scale;
        public Image image;
        public TranslateTransform transform;
        public Action onCommitted;

        public void WarpAndCommit()
        {
            // A cheap check before taking the lock skips jobs that were superseded while queued.
            if (Volatile.Read(ref owner.warpGeneration) != epoch)
            {
                return;
            }
            int stride = pixelWidth * 4;
            int length = stride * pixelHeight;
            byte[] pixels;
            lock (owner.warpLock)
            {
                // The generation is checked again under the lock, since a reset may have happened
                // while waiting for it.
                if (Volatile.Read(ref owner.warpGeneration) != epoch)
                {
                    return;
                }
                if (owner.warpBuffer.Length < length)
                {
                    owner.warpBuffer = new byte[length];
                }
                ScreenArTextAnalyzer.WarpBilinear(sourcePixels.AsSpan(0, sourceLength), sourceWidth, sourceHeight, sourceStride, owner.warpBuffer.AsSpan(0, length), pixelWidth, pixelHeight, stride, warp);
                // Checking after the warp lets a reset that arrived during the warp discard the
                // result before it is copied.
                if (Volatile.Read(ref owner.warpGeneration) != epoch)
                {
                    return;
                }
                // The pixels are copied out of the shared buffer so the next job can reuse it
                // while this commit waits on the dispatcher.
                pixels = new byte[length];
                Buffer.BlockCopy(owner.warpBuffer, 0, pixels, 0, length);
            }
            if (Volatile.Read(ref owner.warpGeneration) != epoch || dispatcher.HasShutdownStarted)
            {
                return;
            }
            // Posted at Render priority so the commit lands with the next frame's layout and
            // drawing.
            dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => CommitPixels(pixels, stride)));
        }

        /// <summary>
        /// Runs on the UI thread. A final generation check discards work that became stale while
        /// queued, and the commit uses the owner's latest sway offset. It then clears the pending
        /// epoch and notifies the caller.
        /// </summary>
        private void CommitPixels(byte[] pixels, int stride)
        {
            if (Volatile.Read(ref owner.warpGeneration) != epoch)
            {
                return;
            }
            owner.Commit(epochId, contentHash, pixels, pixelWidth, pixelHeight, stride, blockLeft, blockTop, blockWidth, blockHeight, owner.swayX, owner.swayY, scale, image, transform);
            owner.pendingEpochId = -1L;
            onCommitted?.Invoke();
        }
    }
}
