/*
 * Immutable value holding one screen detection: whether a screen was found, its plane quad, its
 * canonical width and height, a homography to the screen, a sender hint, and indices of member
 * lines. Every field is set once in the constructor and exposed through read-only getters.
 */
using System.Collections.Generic;
using PS5Translator.Core.Abstractions;

namespace ScreenTranslation;

public readonly struct ScreenDetection
{
    private readonly bool detected;
    private readonly NormalizedQuad planeQuad;
    private readonly double canonicalWidth;
    private readonly double canonicalHeight;
    private readonly Homography homographyToScreen;
    private readonly string senderHint;
    /// <summary>
    /// Only the reference is stored, so the struct's immutability does not cover the list's
    /// contents; default(ScreenDetection) leaves this and the hint null and Detected false.
    /// </summary>
    private readonly IReadOnlyList<int> memberLineIndices;

    public ScreenDetection(bool detected, NormalizedQuad planeQuad, double canonicalWidth, double canonicalHeight,
        Homography homographyToScreen, string senderHint, IReadOnlyList<int> memberLineIndices)
    {
        this.detected = detected;
        this.planeQuad = planeQuad;
        this.canonicalWidth = canonicalWidth;
        this.canonicalHeight = canonicalHeight;
        this.homographyToScreen = homographyToScreen;
        this.senderHint = senderHint;
        this.memberLineIndices = memberLineIndices;
    }

    public bool Detected
    {
        get => this.detected;
    }

    public NormalizedQuad PlaneQuad
    {
        get => this.planeQuad;
    }

    public double CanonicalWidth
    {
        get => this.canonicalWidth;
    }

    public double CanonicalHeight
    {
        get => this.canonicalHeight;
    }

    public Homography HomographyToScreen
    {
        get => this.homographyToScreen;
    }

    public string SenderHint
    {
        get => this.senderHint;
    }

    public IReadOnlyList<int> MemberLineIndices
    {
        get => this.memberLineIndices;
    }
}
