/*
 * Immutable grouping of TtsVoiceSpec lists under one region key and title, split into male, female
 * and other voices. The constructor stores the list references it is given as they are.
 */
using PS5Translator.Core;
using PS5Translator.Core.Tts;

namespace ScreenTranslation;

public sealed class RegionVoiceGroup
{
	private readonly string _regionKey;

	private readonly string _regionTitle;

	private readonly IReadOnlyList<TtsVoiceSpec> _maleVoices;

	private readonly IReadOnlyList<TtsVoiceSpec> _femaleVoices;

	private readonly IReadOnlyList<TtsVoiceSpec> _otherVoices;

	public string RegionKey => _regionKey;

	public string RegionTitle => _regionTitle;

	public IReadOnlyList<TtsVoiceSpec> MaleVoices => _maleVoices;

	public IReadOnlyList<TtsVoiceSpec> FemaleVoices => _femaleVoices;

	public IReadOnlyList<TtsVoiceSpec> OtherVoices => _otherVoices;

	/// <summary>
	/// Sums the three counts on every read, e.g. 2 male, 3 female and 0 other give 5; a null list
	/// makes this throw.
	/// </summary>
	public int TotalCount => MaleVoices.Count + FemaleVoices.Count + OtherVoices.Count;

	public RegionVoiceGroup(string regionKey, string regionTitle, IReadOnlyList<TtsVoiceSpec> maleVoices, IReadOnlyList<TtsVoiceSpec> femaleVoices, IReadOnlyList<TtsVoiceSpec> otherVoices)
	{
		_regionKey = regionKey;
		_regionTitle = regionTitle;
		_maleVoices = maleVoices;
		_femaleVoices = femaleVoices;
		_otherVoices = otherVoices;
	}
}
