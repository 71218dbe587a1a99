/*
 * Immutable records describing a published app release: each downloadable asset with its size,
 * update time and optional SHA-256, per-version changelog entries, and a release summary bundling
 * all assets, a preferred one, and an expected hash.
 */
using System;
using System.Collections.Generic;

namespace PS5Translator.Core.Updates;

public sealed record GitHubReleaseAssetInfo(
	string Name,
	string DownloadUrl,
	long SizeBytes,
	DateTimeOffset UpdatedUtc,
	string? Sha256);


public sealed record AppReleaseChangelogItem(
	string Version,
	string ReleaseName,
	string Notes,
	DateTimeOffset PublishedAtUtc);


/// <summary>
/// ChangelogHistory defaults to null when omitted, so readers must handle its absence as well as an
/// empty list.
/// </summary>
public sealed record AppReleaseInfo(
	string Version,
	string TagName,
	string ReleaseName,
	string ReleaseNotes,
	string HtmlUrl,
	DateTimeOffset PublishedAtUtc,
	GitHubReleaseAssetInfo? PreferredAsset,
	string? ExpectedSha256,
	IReadOnlyList<GitHubReleaseAssetInfo> Assets,
	IReadOnlyList<AppReleaseChangelogItem>? ChangelogHistory = null);
