/*
 * Immutable records for cloud social limits, billing terms, availability switches and legal
 * policy, each property bound to a fixed JSON key through System.Text.Json attributes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// Limits are plain numbers with no validation here; AvatarBytes alone is a long, so it can exceed
/// the int range.
/// </summary>
public sealed record CloudSocialLimits(
    [property: JsonPropertyName("tagsPerClip")] int TagsPerClip,
    [property: JsonPropertyName("tagLength")] int TagLength,
    [property: JsonPropertyName("pins")] int Pins,
    [property: JsonPropertyName("collections")] int Collections,
    [property: JsonPropertyName("collectionClips")] int CollectionClips,
    [property: JsonPropertyName("friends")] int Friends,
    [property: JsonPropertyName("displayName")] int DisplayName,
    [property: JsonPropertyName("bio")] int Bio,
    [property: JsonPropertyName("avatarBytes")] long AvatarBytes);

/// <summary>
/// The JSON key "terms" maps to the Version property, so renaming either side breaks the mapping;
/// Renewal's keys are not constrained here.
/// </summary>
public sealed record CloudBillingTerms(
    [property: JsonPropertyName("terms")] string Version,
    [property: JsonPropertyName("agreement")] string Agreement,
    [property: JsonPropertyName("termsUrl")] string TermsUrl,
    [property: JsonPropertyName("seller")] string Seller,
    [property: JsonPropertyName("renewal")] IReadOnlyDictionary<string, string> Renewal);

public sealed record CloudAvailabilityPolicy(
    [property: JsonPropertyName("newSignupsEnabled")] bool NewSignupsEnabled,
    [property: JsonPropertyName("uploadsEnabled")] bool UploadsEnabled,
    [property: JsonPropertyName("freeUploadsEnabled")] bool FreeUploadsEnabled,
    [property: JsonPropertyName("sharingEnabled")] bool SharingEnabled);

/// <summary>
/// Current and AcceptedAt default to null, so a policy can be built from just versions and minimum
/// age.
/// </summary>
public sealed record CloudLegalPolicy(
    [property: JsonPropertyName("termsVersion")] string TermsVersion,
    [property: JsonPropertyName("privacyVersion")] string PrivacyVersion,
    [property: JsonPropertyName("minimumAge")] int MinimumAge,
    [property: JsonPropertyName("current")] bool? Current = null,
    [property: JsonPropertyName("acceptedAt")] DateTimeOffset? AcceptedAt = null);
