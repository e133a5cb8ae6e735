/*
 * Holds one published screen-share track with its Sid, name and optional dimensions.
 */
using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Sharing;

public sealed record SharePublication(
    string Sid,
    string Name,
    IShareVideoTrack Track,
    CGSize? Dimensions);
