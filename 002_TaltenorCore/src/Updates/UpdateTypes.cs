/*
 * Declares immutable records for an update offer (version, Markdown notes, byte size), the user's
 * answer, and an error, plus an exception carrying a verification message.
 */
using System;

namespace Taltenor.Core.Updates;
public sealed record UpdateOffer(string Version, string NotesMarkdown, long SizeBytes);
public sealed record UpdateAnswer(UpdateChoice Choice, bool AutomaticallyUpdate);
public sealed record UpdateError(UpdateErrorKind Kind, string Detail);
public sealed class UpdateVerificationException(string message) : Exception(message);
