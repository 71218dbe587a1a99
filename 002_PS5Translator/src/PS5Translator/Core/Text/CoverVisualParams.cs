/*
 * Cover appearance values that ComputeVisualParams derives from an opacity.
 */
namespace PS5Translator.Core.Text;

public readonly record struct CoverVisualParams(
    byte SolidAlpha,
    byte BlurTintAlpha,
    double BlurRadiusPx,
    bool UseStrongAcrylic);
