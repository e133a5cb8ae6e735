/*
 * Result of a feedback report, carrying only its identifier.
 */
using System;

namespace Taltenor.Core.APIClient;

public sealed record FeedbackReportResult(String Id);
