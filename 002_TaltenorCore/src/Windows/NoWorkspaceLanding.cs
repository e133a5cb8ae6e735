/*
 * True only when a store is given and it reports that there are no workspaces.
 */
using Taltenor.Core.APIClient;

namespace Taltenor.Core.Windows;

public static class NoWorkspaceLanding
{
    public static bool Shows(WorkspaceStore? workspaces) => workspaces?.HasNoWorkspace == true;
}
