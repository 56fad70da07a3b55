using Talvovio.Models;

namespace Talvovio.Services;

/// <summary>
/// Ein Sprechsegment mit seiner Position auf der Zeitleiste.
/// </summary>
/// <param name="Segment">Das Sprechsegment.</param>
/// <param name="Start">Startzeit des Segments.</param>
/// <param name="Audio">Das Audio des Segments.</param>
public sealed record PlacedSegment(NarrationSegment Segment, TimeSpan Start, Pcm Audio)
{
    /// <summary>
    /// Endzeit des Segments.
    /// </summary>
    public TimeSpan End => Start + Audio.Duration;
}
