/*
 * Result of a call rating, pairing an identifier with a star count.
 */
using System;

namespace Taltenor.Core.APIClient;

public sealed record CallRatingResult(String Id, int Stars);
