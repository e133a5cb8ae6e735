using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using TestServer = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.CoreCall;

public sealed class DownloadJobTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("corecall-job-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task A_file_shared_in_a_call_downloads_into_the_folder_and_is_revealed()
    {
        var server = await TestServer.ServerAsync();
        var client = new APIClient { BaseUrl = server.ApiBaseUrl };
        var auth = await client.Send<AuthResponse>("POST", "/auth/login", new LoginRequest(TestServer.AnaEmail, TestServer.AnaPassword));
        var api = new WorkspacesAPI(client, () => Task.FromResult(auth.AccessToken));
        var acme = (await api.ListWorkspacesAsync()).Single(workspace => workspace.Slug == "acme");
        var lobby = (await api.ListRoomsAsync(acme.Id)).Single(room => room.Slug == "lobby");
        var grant = await api.LivekitTokenAsync(lobby.Id);

        var original = Path.Combine(_folder, "agenda.txt");
        await File.WriteAllTextAsync(original, "1. budget");
        // The upload is scoped by the LiveKit grant; its progress callback is ignored here.
        var sent = await api.UploadFileAsync(grant, FilePrecheck.Prepare(original), (_, _) => { });

        var saveTo = Directory.CreateDirectory(Path.Combine(_folder, "Downloads")).FullName;
        // Reveal is called when the file is saved; TrySetResult tolerates a repeat call.
        var revealed = new TaskCompletionSource<string>();
        var downloads = new FileDownloader(saveTo)
        {
            LinkProvider = attachment => api.DownloadLinkAsync(grant, attachment.Id),
            Reveal = path => revealed.TrySetResult(path),
        };
        downloads.Download(sent.Attachment!);

        // Bounded wait, so a download that never finishes fails the test instead of hanging it.
        var path = await revealed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Saved under the attachment's own name in the chosen folder.
        Assert.Equal(Path.Combine(saveTo, "agenda.txt"), path);
        Assert.Equal("1. budget", await File.ReadAllTextAsync(path));
        Assert.IsType<FileDownloader.DownloadState.Saved>(downloads.State(sent.Attachment!.Id));
    }
}
