/*
 * Selects which showcase video plays, Intro (0, the default) or Demo.
 */
namespace PS5Translator.Core.Modules.ReleaseShowcase;

public enum ShowcaseVideoKind
{
    Intro = 0,
    Demo = 1,
}
