/*
 * An immutable pair of a CloudClipAudience and a NewLink flag.
 */
using Flashback.Core.Models;

namespace Flashback.App.Windows;

public sealed record AudienceChoice(CloudClipAudience Audience, bool NewLink);
