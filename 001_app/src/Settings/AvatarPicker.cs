/*
 * Lets the user pick an avatar file, rejects paths the core picker does not accept, and encodes
 * the rest on a thread-pool thread with the Windows Imaging codec.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Taltenor.App.Windows;
using Taltenor.Core.Settings;

namespace Taltenor.App.Settings;

internal static class AvatarPicker
{
    public static async Task<string?> PickAndEncodeAsync(UIElement owner)
    {
        var path = await FilePicker.PickAsync(owner, Taltenor.Core.Settings.AvatarPicker.Extensions);
        // Cancelling the picker yields null, while a refused file throws instead.
        if (path == null) return null;
        if (!Taltenor.Core.Settings.AvatarPicker.Accepts(path)) throw new Taltenor.Core.Settings.AvatarPicker.FailureException(Taltenor.Core.Settings.AvatarPicker.Failure.NotAnImage);
        return await Task.Run(() => Taltenor.Core.Settings.AvatarPicker.Encode(path, WicImageCodec.Instance));
    }
}
