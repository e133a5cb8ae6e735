// GoogleImport.swift — wire types for the Google-import shuttle
// (`/api/v1/google-import/*`).
//
// Whether a room may use the service is the owning workspace's call, and
// every failure travels by status code. The document never rides the
// request — the client fetches it with its own Google access and hands over
// the extracted text. Parsing is tolerant by contract.

namespace Taltenor.Core.APIClient;

/// <summary>Where the imported document came from — fixes the destination
/// surface (Notes for documents, Docs for slides/sheets) without a second
/// decision.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(WireEnumConverter<GoogleImportSource>))]
public enum GoogleImportSource
{
    /// <summary>A Google Doc — lands on Notes.</summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("docs")]
    Docs,

    /// <summary>Slides or Sheets — lands on Docs.</summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("drive")]
    Drive,
}
