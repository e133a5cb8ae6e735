using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The upload tray: chips for in-flight and failed outbound files. Drops and picked
/// files enqueue here and upload in order; the host's chip reads `Rows`.
/// Concurrency policy lives wholly inside the coordinator — the host only renders.
///
/// <para>Runs <b>strictly one at a time</b>: every upload step is appended to one chain and
/// awaits its predecessor, so requests never overlap on the host's shared transport. Each
/// upload's inputs are snapshotted onto its own <see cref="PendingUpload"/> record (prepared file,
/// picture order, per-file gallery tag), so a later upload never reads state an
/// earlier one mutated; a gallery's caption commit is guarded by its own idempotence set rather
/// than a lock (see `CommitWhenReady`).</para>
/// </summary>
public sealed class FileUploadCoordinator : Observation.ObservableObject
{
  /// One row's lifecycle as the tray renders it.
  public sealed record PendingUpload
  {
    public abstract record UploadState
    {
      private UploadState() { }

      public sealed record Queued : UploadState;
      public sealed record Uploading(long Sent) : UploadState;
      public sealed record Staged : UploadState;
      public sealed record Failed(UploadFailure Failure) : UploadState;
      public sealed record Settled : UploadState;
    }

    public required string Id { get; init; }
    public required PreparedFile File { get; init; }
    public required string AuthorIdentity { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required UploadState State { get; init; }

    /// The provider source of a Google import row; null for every other row. A Drive
    /// row has `SizeKnown: false` until the live read settles the real size.
    public GoogleImportInfo? GoogleImport { get; init; }

    /// Picture-gallery grouping only: the single batch this picture belongs to.
    public string? GalleryId { get; init; }

    /// The picture's known pixel size for local layout; null for other uploads.
    public ChatImageSize? Image { get; init; }

    /// The staged picture's returned id, set by the per-file upload step so a
    /// caption commit can reference it. Null until staged.
    public string? StagedFileId { get; init; }

    public sealed record GoogleImportInfo(
      string ExternalId,
      GoogleImportSource Source,
      bool SizeKnown);
  }

  public enum Routing
  {
    Files,
    Pictures,
    PicturesInline,
  }

  private const string NoFile = "NUL";
  private readonly IChatImageCodec _images;
  private readonly TimeProvider _time;
  private readonly SynchronizationContext? _context;

  /// One mutable chain serializes execution over the host's single shared transport (see the
  /// class doc). Each queued step awaits its predecessor before running, isolating the prior
  /// step's exception.
  private Task? _chain;

  /// The cancellation source of each queued or in-flight row, by row id.
  private readonly Dictionary<string, CancellationTokenSource> _tasks = new(StringComparer.Ordinal);

  public FileUploadCoordinator(IChatImageCodec? images = null, TimeProvider? time = null)
  {
    _images = images ?? NoChatImageCodec.Instance;
    _time = time ?? TimeProvider.System;
    _context = SynchronizationContext.Current;
  }

  public ValueList<PendingUpload> Uploads
  {
    get => _uploads;
    private set
    {
      var before = _uploads;
      if (!SetProperty(ref _uploads, value)) return;
      ReleaseGone(before, value);
      OnPropertyChanged(nameof(Rows));
      OnPropertyChanged(nameof(FloatingChip));
    }
  }
  private ValueList<PendingUpload> _uploads = ValueList<PendingUpload>.Empty;

  /// Drops removed from the tray release their temporary copy via the host-injected boundary
  /// (a no-op in Core); a copy another tray entry still names is kept.
  private static void ReleaseGone(ValueList<PendingUpload> before, ValueList<PendingUpload> after)
  {
    foreach (var removed in before)
    {
      var path = removed.File.Path;
      if (!after.Any(other => string.Equals(other.File.Path, path, StringComparison.Ordinal)))
        TemporaryPictures.Release(path);
    }
  }

  /// The local participant's inbox identity (Phase-4 idempotence); stamped on each
  /// caption proposal. Null in tests.
  public string? LocalIdentity { get; set; }

  /// The host-owned upload network step for files and pictures; null in
  /// tests. Inbox ownership remains in ChatViewModel.
  public Func<PreparedFile, Action<long, long>, CancellationToken, Task<ChatMessage>>? Uploader { get; set; }

  /// The host-owned import request; null where no importable documents exist.
  public Func<string, Action<long, long?>, CancellationToken, Task<ChatMessage>>? Importer { get; set; }

  /// The host-owned staging step: stages ONE picture WITHOUT creating
  /// any message and returns the staged attachment (whose id is passed to the committer);
  /// null in tests. Set by host bootstrap to a bound `ChatService.StageAttachmentAsync`.
  public Func<PreparedFile, Action<long, long>, CancellationToken, Task<ChatAttachment>>? Stager { get; set; }

  /// The host-owned Phase-4 caption commit: takes the staged ids of one gallery
  /// and sends ONE message for them; null in tests. Set by host bootstrap.
  public Func<IReadOnlyList<string>, Task<ChatMessage>>? Committer { get; set; }

  /// Notified once, on settle, for a message the committer or importer actually
  /// sent. Neither produces an unsigned transient row — the committer sends a signed proposal
  /// and the importer only stages. Rebound by host bootstrap to
  /// `ChatViewModel.AcceptLocal`.
  public Func<ChatMessage, Task> OnSent { get; set; }

  /// Rows the tray still shows: queued, uploading, staged (awaiting its gallery commit), or
  /// failed. Settled rows are not listed.
  public ValueList<PendingUpload> Rows =>
    Uploads.Where(upload => upload.State is not PendingUpload.UploadState.Settled).ToValueList();

  /// The floating chip (normative): uploading beats failed, newest of each; null
  /// when there is nothing to show.
  public PendingUpload? FloatingChip =>
    Uploads.LastOrDefault(upload => upload.State is PendingUpload.UploadState.Uploading or
      PendingUpload.UploadState.Queued)
    ?? Uploads.LastOrDefault(upload => upload.State is PendingUpload.UploadState.Failed);

  /// Picture-eligible and file-eligible URLs mixed in one drop: pictures group as one gallery
  /// batch, files upload as ordinary rows in the same drop order.
  /// Enqueue — refusals become immediate Failed rows.
  public void Enqueue(IReadOnlyList<string> paths, bool asImage = false) =>
    Enqueue(paths, asImage ? Routing.Pictures : Routing.Files);

  public void Enqueue(IReadOnlyList<string> paths, Routing routing)
  {
    switch (routing)
    {
      case Routing.Files:
        EnqueueFiles(paths);
        break;
      case Routing.Pictures:
        var pictures = new List<PreparedFile>();
        foreach (var path in paths)
          try { pictures.Add(ChatImagePrep.Prepare(path, _images)); }
          catch (Exception error) when (error is FileRefusalException or System.IO.IOException or UnauthorizedAccessException)
          {
            AppendFailed(path, error);
          }
        EnqueuePictures(pictures);
        break;
      case Routing.PicturesInline:
        // Eligible pictures of a mixed drop upload inline (not refused); the rest
        // enqueue as ordinary files.
        var inlinePictures = new List<PreparedFile>();
        var files = new List<string>();
        foreach (var path in paths)
        {
          if (ChatImagePrep.IsPicture(path) && TryPrepareImage(path) is { } picture)
            inlinePictures.Add(picture);
          else
            files.Add(path);
        }
        EnqueuePictures(inlinePictures);
        EnqueueFiles(files);
        break;
    }
  }

  /// Google files picked for import: one row each, with no local file behind it. A
  /// pick whose size Drive did not report is shown without one until the import settles it.
  public void EnqueueImport(IReadOnlyList<GooglePick> picks, GoogleImportSource source)
  {
    foreach (var pick in picks)
    {
      var id = LocalId();
      Uploads = Uploads.Append(new PendingUpload
      {
        Id = id,
        File = new PreparedFile { Path = NoFile, Name = pick.Name, MimeType = pick.MimeType, SizeBytes = pick.SizeBytes ?? 0 },
        AuthorIdentity = LocalIdentity ?? "",
        CreatedAt = _time.GetUtcNow(),
        State = new PendingUpload.UploadState.Queued(),
        GoogleImport = new PendingUpload.GoogleImportInfo(pick.Id, source, pick.SizeBytes is not null),
      }).ToValueList();
      Start(id);
    }
  }

  private PreparedFile? TryPrepareImage(string path)
  {
    try { return ChatImagePrep.Prepare(path, _images); }
    catch (Exception error) when (error is FileRefusalException or System.IO.IOException or UnauthorizedAccessException)
    {
      return null;
    }
  }

  private void EnqueueFiles(IReadOnlyList<string> paths)
  {
    foreach (var path in paths)
    {
    PreparedFile prepared;
    try { prepared = FilePrecheck.Prepare(path); }
    catch (FileRefusalException error)
    {
      AppendFailed(path, error);
      continue;
    }

    var id = LocalId();
    Uploads = Uploads.Append(new PendingUpload
    {
      Id = id,
      File = prepared,
      AuthorIdentity = LocalIdentity ?? "",
      CreatedAt = _time.GetUtcNow(),
      State = new PendingUpload.UploadState.Queued(),
    }).ToValueList();
    Start(id);
    }
  }

  private void AppendFailed(string path, Exception error)
  {
    var file = new PreparedFile
    {
      Path = path,
      Name = System.IO.Path.GetFileName(path),
      MimeType = "application/octet-stream",
      SizeBytes = 0,
    };
    Uploads = Uploads.Append(new PendingUpload
    {
      Id = LocalId(),
      File = file,
      AuthorIdentity = LocalIdentity ?? "",
      CreatedAt = _time.GetUtcNow(),
      State = new PendingUpload.UploadState.Failed(UploadFailure.From(error, 25 * 1024 * 1024)),
    }).ToValueList();
  }

  /// Seam-stall window, independent of the whole-operation timeout:
  /// progress pings re-arm this quick timer; silence cancels the linked request and fails it
  /// as a stall rather than waiting out the whole timeout.
  public static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(60);

  /// Pictures enqueue in chunks of at most 10. Each multi-picture chunk becomes its own gallery
  /// whose rows share one GalleryId, so one chunk's commit never includes another chunk's rows.
  private void EnqueuePictures(IReadOnlyList<PreparedFile> pictures)
  {
    const int UploadBatchSize = 10;
    for (var index = 0; index < pictures.Count; index += UploadBatchSize)
    {
      var chunk = pictures.Skip(index).Take(UploadBatchSize).ToList();
      // A lone picture is an ordinary captionless row; only a genuine
      // multi-picture batch becomes a gallery.
      if (chunk.Count == 1)
      {
        var id = LocalId();
        Uploads = Uploads.Append(new PendingUpload
        {
          Id = id,
          File = chunk[0],
          AuthorIdentity = LocalIdentity ?? "",
          CreatedAt = _time.GetUtcNow(),
          State = new PendingUpload.UploadState.Queued(),
        }).ToValueList();
        Start(id);
        continue;
      }
      var galleryId = "gallery-" + Uuid();
      var createdAt = _time.GetUtcNow();
      var ids = chunk.Select(_ => LocalId()).ToList();
      var rows = chunk.Zip(ids, (picture, id) => new PendingUpload
      {
        Id = id,
        File = picture,
        AuthorIdentity = LocalIdentity ?? "",
        CreatedAt = createdAt,
        State = new PendingUpload.UploadState.Queued(),
        GalleryId = galleryId,
        Image = ChatImagePrep.PixelSize(picture.Path, _images),
      });
      Uploads = Uploads.Concat(rows).ToValueList();
      foreach (var rowId in ids) Start(rowId);
    }
  }

  /// Cancel a queued or in-flight row. Cancelling a gallery row re-checks
  /// commit-readiness for the rest of its batch.
  public void Cancel(string id)
  {
    var galleryId = Uploads.FirstOrDefault(upload => upload.Id == id)?.GalleryId;
    if (_tasks.Remove(id, out var task)) task.Cancel();
    Uploads = Uploads.Where(upload => upload.Id != id).ToValueList();
    if (galleryId is not null) Later(() => CommitWhenReady(galleryId));
  }

  /// Remove a FAILED row: the tray's remove action. Uploads are already transient and a failed
  /// one never posted — nothing to recall; removal is the whole of dismissing a failure.
  public void Dismiss(string id) => Cancel(id);

  /// Retry a failed upload whose failure is retryable.
  public void Retry(string id)
  {
    var index = IndexOf(id);
    if (index < 0 || Uploads[index].State is not PendingUpload.UploadState.Failed { Failure.IsRetryable: true })
      return;
    var upload = Uploads[index];
    if (upload.GalleryId is not null && upload.StagedFileId is not null)
    {
      var galleryId = upload.GalleryId;
      Uploads = Uploads.Select(item =>
          item.GalleryId == galleryId &&
          item.StagedFileId is not null &&
          item.State is PendingUpload.UploadState.Failed
          ? item with { State = new PendingUpload.UploadState.Staged() }
          : item)
        .ToValueList();
      Later(() => CommitWhenReady(galleryId));
      return;
    }
    if (upload.GoogleImport is not null)
    {
      Replace(index, upload with { State = new PendingUpload.UploadState.Queued() });
      Start(id);
      return;
    }
    try
    {
      var file = upload.File;
      var prepared = file.AsImage ? ChatImagePrep.Prepare(file.Path, _images) : FilePrecheck.Prepare(file.Path);
      Replace(index, new PendingUpload
      {
        Id = id,
        File = prepared,
        AuthorIdentity = upload.AuthorIdentity,
        CreatedAt = upload.CreatedAt,
        State = new PendingUpload.UploadState.Queued(),
        GalleryId = upload.GalleryId,
        Image = upload.Image,
      });
    }
    catch (Exception error) when (error is FileRefusalException or System.IO.IOException or UnauthorizedAccessException)
    {
      Replace(index, upload with { State = new PendingUpload.UploadState.Failed(UploadFailure.From(error, 25 * 1024 * 1024)) });
      return;
    }
    Start(id);
  }

  /// Observe every settled new outbound message so its matching upload can retire.
  public void NoteServerMessage(ChatMessage message)
  {
    if (message.Attachments is not null) return; // a gallery proposal rides the gallery commit path
    if (message.Attachment is not { } attachment || message.AuthorIdentity != LocalIdentity) return;
    var index = Uploads.ToList().FindIndex(upload =>
      upload.File.Name == attachment.Name &&
      ((upload.GoogleImport?.SizeKnown == false) || upload.File.SizeBytes == attachment.SizeBytes) &&
      upload.State is not PendingUpload.UploadState.Settled);
    if (index < 0) return;
    Replace(index, Uploads[index] with { State = new PendingUpload.UploadState.Settled() });
  }

  /// Wipe all tray state at room change: cancel every in-flight task, empty
  /// `Uploads`, and drop the identity. A late upload callback for a departed room must not
  /// post to the new room under the old room's pill.
  public void Clear()
  {
    foreach (var task in _tasks.Values) task.Cancel();
    _tasks.Clear();
    _chain = null;
    _committing.Clear();
    Uploads = ValueList<PendingUpload>.Empty;
    LocalIdentity = null;
  }

  // ---- task machinery ----

  /// Append a step to the serial chain: it runs after the previous step settles, whether that
  /// step succeeded, failed, or was cancelled — one slot's fault or cancellation must not stall
  /// or poison the step after it.
  private void Later(Func<Task> step)
  {
    var previous = _chain;
    _chain = AfterPrevious(previous, step);
  }

  private static async Task AfterPrevious(Task? previous, Func<Task> step)
  {
    await Task.Yield();
    await Quietly(previous);
    await step();
  }

  /// Phase 4: reads the row set at call time — never a stored plan
  /// (recompute-only). Commits only when every row of the gallery is Staged with a StagedFileId,
  /// and never twice at once for one gallery. On success every row of the batch settles and is
  /// removed; on failure every row of the batch is Failed.
  private async Task CommitWhenReady(string galleryId)
  {
    var batch = Uploads.Where(upload => upload.GalleryId == galleryId).ToList();
    if (batch.Count == 0 || _committing.Contains(galleryId)) return;
    var committer = Committer;
    if (committer is null) return;
    if (!batch.All(picture => picture.State is PendingUpload.UploadState.Staged && picture.StagedFileId is not null))
      return;
    _committing.Add(galleryId);
    try
    {
      var ids = batch.Select(picture => picture.Id).ToList();
      try
      {
        var message = await committer(batch.Select(picture => picture.StagedFileId!).ToList());
        if (!_committing.Contains(galleryId)) return;
        foreach (var id in ids) Settle(id);
        if (OnSent is { } onSent) await onSent(message);
        foreach (var id in ids) Finish(id);
      }
      catch (Exception error)
      {
        var failure = UploadFailure.From(error, 25 * 1024 * 1024);
        foreach (var id in ids) Fail(id, failure);
      }
    }
    finally { _committing.Remove(galleryId); }
  }

  private static async Task Quietly(Task? previous)
  {
    if (previous is null) return;
    try { await previous; }
    catch (Exception) { }
  }

  private void Start(string id)
  {
    var previous = _chain;
    var source = new CancellationTokenSource();
    _tasks[id] = source;
    _chain = StartAfter(previous, id, source.Token);
  }

  private async Task StartAfter(Task? previous, string id, CancellationToken cancellation)
  {
    await Task.Yield();
    await Quietly(previous);
    if (cancellation.IsCancellationRequested) return;
    await RunUpload(id, cancellation);
  }

  private async Task RunUpload(string id, CancellationToken cancellation)
  {
    // Snapshot this upload's own inputs onto its record — the picture
    // order, the per-file gallery tag, and the captured file itself are all read from the record,
    // never from shared mutable state a later upload could have changed this one's.
    var index = IndexOf(id);
    if (index < 0) return;
    var upload = Uploads[index];
    var file = upload.File;
    var googleImport = upload.GoogleImport;
    Replace(index, upload with { State = new PendingUpload.UploadState.Uploading(0) });
    // Phase 2/3, per-file: a gallery picture stages WITHOUT creating any message
    // — the caption commit sends the message once every staged upload exists.
    if (upload.GalleryId is { } galleryId)
    {
      await Stage(id, file, galleryId, cancellation);
      return;
    }
    try
    {
      ChatMessage message;
      if (googleImport is not null)
      {
        var importer = Importer;
        if (importer is null) return;
        message = await Watched(id,
          (progress, token) => importer(googleImport.ExternalId, (sent, _) => progress(sent), token),
          cancellation);
      }
      else
      {
      var uploader = Uploader;
      if (uploader is null) return;
      // Only the network step runs under the stall watchdog.
      message = await Watched(id,
        (progress, token) => uploader(file, (sent, _) => progress(sent), token),
        cancellation);
      }
      if (cancellation.IsCancellationRequested) return;
      Settle(id);
      if (OnSent is { } onSent) await onSent(message);
      Finish(id);
    }
    catch (Exception error)
    {
      if (cancellation.IsCancellationRequested || error is OperationCanceledException) return;
      Fail(id, UploadFailure.From(error, 25 * 1024 * 1024));
    }
    RemoveTask(id, cancellation);
  }

  private async Task Stage(string id, PreparedFile file, string galleryId, CancellationToken cancellation)
  {
    try
    {
      var stager = Stager;
      if (stager is null) return;
      try
      {
        var attachment = await Watched(id,
          (progress, token) => stager(file, (sent, _) => progress(sent), token),
          cancellation);
        // Mark this row Staged with its staged id; the gallery commits once every row is staged.
        var index = IndexOf(id);
        if (cancellation.IsCancellationRequested || index < 0) return;
        var current = Uploads[index];
        Replace(index, current with
        {
          State = new PendingUpload.UploadState.Staged(),
          StagedFileId = attachment.Id,
          Image = attachment.Image ?? current.Image,
        });
      }
      catch (Exception error)
      {
        if (cancellation.IsCancellationRequested || error is OperationCanceledException) return;
        Fail(id, UploadFailure.From(error, 25 * 1024 * 1024));
        return;
      }
      await CommitWhenReady(galleryId);
    }
    finally
    {
      RemoveTask(id, cancellation);
    }
  }

  /// Idempotence guard for one gallery's Phase-4 commit (settled-set semantics,
  /// shared across all upload slots). It does NOT provide upload-side mutual exclusion — see the
  /// class doc; uploads still never overlap at all. This only prevents a re-invocation from
  /// committing the same gallery twice, and stays sound even if uploads were ever allowed to
  /// overlap again.
  private readonly HashSet<string> _committing = new(StringComparer.Ordinal);

  /// The stall watchdog around the network step alone: progress pings
  /// re-arm a quick timer; silence past StallLimit cancels the LINKED token, and that
  /// cancellation surfaces as UploadStalledException → a normal retryable Failed row.
  /// A cancellation by the caller is passed through unchanged.
  private async Task<T> Watched<T>(string id, Func<Action<long>, CancellationToken, Task<T>> request,
    CancellationToken cancellation)
  {
    using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
    var stalled = 0;
    ITimer? watch = null;
    void Stall(object? _)
    {
      Interlocked.Exchange(ref stalled, 1);
      try { linked.Cancel(); } catch (ObjectDisposedException) { }
    }
    watch = _time.CreateTimer(Stall, null, StallLimit, System.Threading.Timeout.InfiniteTimeSpan);
    try
    {
      return await request(sent =>
      {
        // The watchdog is re-armed here on the request context; only the tray update hops
        // to the host UI context before mutating.
        if (Volatile.Read(ref stalled) == 0) watch.Change(StallLimit, System.Threading.Timeout.InfiniteTimeSpan);
        OnUiThread(() => Progress(id, sent));
      }, linked.Token);
    }
    catch (Exception) when (Volatile.Read(ref stalled) == 1 && !cancellation.IsCancellationRequested)
    {
      throw new UploadStalledException();
    }
    finally { watch.Dispose(); }
  }

  private void RemoveTask(string id, CancellationToken cancellation)
  {
    if (_tasks.TryGetValue(id, out var current) && current.Token == cancellation)
      _tasks.Remove(id);
  }

  private void Progress(string id, long sent)
  {
    var index = IndexOf(id);
    if (index < 0 || Uploads[index].State is not PendingUpload.UploadState.Uploading) return;
    Replace(index, Uploads[index] with { State = new PendingUpload.UploadState.Uploading(sent) });
  }

  private void Settle(string id)
  {
    var index = IndexOf(id);
    if (index < 0) return;
    Replace(index, Uploads[index] with { State = new PendingUpload.UploadState.Settled() });
  }

  private void Finish(string id) =>
    Uploads = Uploads.Where(upload => upload.Id != id).ToValueList();

  private void Fail(string id, UploadFailure failure)
  {
    var index = IndexOf(id);
    if (index < 0) return;
    Replace(index, Uploads[index] with { State = new PendingUpload.UploadState.Failed(failure) });
  }

  private int IndexOf(string id)
  {
    for (var index = 0; index < Uploads.Count; index++)
      if (Uploads[index].Id == id) return index;
    return -1;
  }

  private void Replace(int index, PendingUpload upload) =>
    Uploads = Uploads.Select((existing, i) => i == index ? upload : existing).ToValueList();

  /// The settle contract. Core owns settlement *truth*, not UI context — the host
  /// captures its dispatcher into this seam (read in the constructor) so the state transition
  /// runs where its observers expect while the network wait stays off the host UI thread.
  /// With no captured context the transition runs in place.
  private void OnUiThread(Action action)
  {
    if (_context is null || SynchronizationContext.Current == _context)
    {
      action();
      return;
    }
    // A static callback; the action itself travels as the post state.
    _context.Post(static state => ((Action)state!)(), action);
  }

  private static string LocalId() => "local-" + Uuid();
  private static string Uuid() => Guid.NewGuid().ToString().ToUpperInvariant();
}
