/*
 * Bundles a platform version string, its parsed Version, an SDK tool path and optional raw
 * capability text into one immutable value.
 */
using System;

namespace PS5Translator.Core.TvPackaging;

public readonly record struct TizenDeviceCapabilities(
    string PlatformVersion,
    Version ParsedVersion,
    string SdkToolPath,
    string RawCapabilities = "");
