/*
 * Checks the plain logic around Windows media interop: the float32 formats asked of WASAPI and how
 * returned formats are read back, and which HRESULTs mean a lost audio or graphics device. It also
 * covers how a video frame is fitted into a view, how camera subtypes are named, and whether a
 * captured item is a monitor or a window. The rest covers the COM tear-off that hands a Direct2D
 * blur to composition, the segmenter's refusal without its model, and that every sound resource
 * and the notification icon ship with the build.
 */
using Taltenor.App.Notifications;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;
using Taltenor.Media.Audio;
using Taltenor.Media.Effects;
using Taltenor.Media.Interop;
using Taltenor.Media.Rendering;
using Taltenor.Media.Rendering.Effects;
using Taltenor.Media.Screen;
using Xunit;

namespace Taltenor.Tests.Media;

/// <summary>The plain logic around the Windows calls: what is asked of WASAPI, Media Foundation, D3D and D2D, and what their answers become.</summary>
public class MediaInteropTests
{
    [Fact]
    public unsafe void A_stream_asks_Windows_for_float32_and_reads_back_what_it_was_given()
    {
        // For 48000 Hz stereo float32, 4 bytes × 2 channels gives BlockAlign 8, and 48000 × 8
        // gives 384 000 bytes per second. A zero mask argument yields a default mask, while an
        // explicit 0x3F is kept.
        var stereo = StreamFormat.Float(48000, 2, 0);
        Assert.Equal(3u, stereo.ChannelMask);                       // front left and right
        Assert.Equal(8, stereo.Format.BlockAlign);
        Assert.Equal(384_000u, stereo.Format.AvgBytesPerSec);
        Assert.Equal(Wasapi.SubtypeIeeeFloat, stereo.SubFormat);
        Assert.Equal(4u, StreamFormat.Float(16000, 1, 0).ChannelMask); // front center
        Assert.Equal(0x3Fu, StreamFormat.Float(48000, 6, 0x3F).ChannelMask);

        // Reading back the struct that was just written gives the rate, channel count, 32 bits,
        // float, and mask 3.
        var read = StreamFormat.Read(&stereo.Format);
        Assert.Equal(new StreamFormat(48000, 2, 32, true, 3), read);
        Assert.Equal("48000 Hz, 2 ch, float32", read.ToString());
        Assert.Equal(8, read.BytesPerFrame);

        // A plain 16-bit PCM mix format is integer, with no mask.
        var pcm = new WaveFormat { FormatTag = 1, Channels = 1, SamplesPerSec = 44100, BitsPerSample = 16, BlockAlign = 2 };
        Assert.Equal(new StreamFormat(44100, 1, 16, false, 0), StreamFormat.Read(&pcm));
    }

    [Fact]
    public void The_device_errors_that_mean_gone_are_told_from_the_others()
    {
        Assert.True(Wasapi.IsDeviceGone(unchecked((int)0x88890004)));   // AUDCLNT_E_DEVICE_INVALIDATED
        // The exception keeps its HRESULT and derives IsDeviceGone from it.
        Assert.True(new AudioDeviceException("gone", unchecked((int)0x80070490)).IsDeviceGone);
        Assert.False(Wasapi.IsDeviceGone(unchecked((int)0x80070057)));  // E_INVALIDARG: misuse, not loss
        // Check throws for a failing HRESULT rather than returning it.
        Assert.Throws<AudioDeviceException>(() => Wasapi.Check(unchecked((int)0x88890004), "Start"));

        // DeviceLoss makes the same split for graphics: the hung and recreate-target codes count
        // as a lost device.
        Assert.True(DeviceLoss.IsLoss(DeviceLoss.Hung));
        Assert.True(DeviceLoss.IsLoss(DeviceLoss.RecreateTarget));
        Assert.False(DeviceLoss.IsLoss(unchecked((int)0x887A0008)));    // past reset: not a loss
    }

    [Fact]
    public void A_bubble_shows_the_middle_of_a_frame_of_another_shape_and_mirrors_by_reading_backwards()
    {
        // A 16:9 frame is filled into a square view. Only 720/1280 = 0.5625 of the width shows,
        // centred at offset (1 − 0.5625)/2 = 0.21875, and the whole height shows.
        var (scaleU, scaleV, offsetU, offsetV) = VideoPlacement.Fill(1280, 720, 100, 100, mirrored: false);
        Assert.Equal(0.5625f, scaleU, 4);
        Assert.Equal(1f, scaleV);
        Assert.Equal(0.21875f, offsetU, 4);
        Assert.Equal(0f, offsetV);

        // Mirroring negates the horizontal scale and starts from the far edge: 0.21875 + 0.5625 =
        // 0.78125.
        var mirrored = VideoPlacement.Fill(1280, 720, 100, 100, mirrored: true);
        Assert.Equal(-0.5625f, mirrored.Item1, 4);
        Assert.Equal(0.78125f, mirrored.Item3, 4);

        // Nothing known about the view yet: the whole frame.
        Assert.Equal((1f, 1f, 0f, 0f), VideoPlacement.Fill(640, 480, 0, 0, false));
    }

    [Fact]
    public void Camera_modes_are_named_by_their_subtype()
    {
        // Known subtypes get short names, and an unknown Guid falls back to its braced "B" string.
        Assert.Equal("NV12", MediaFoundation.SubtypeName(MediaFoundation.Nv12));
        Assert.Equal("I420", MediaFoundation.SubtypeName(MediaFoundation.I420));
        Assert.Equal("RGB32", MediaFoundation.SubtypeName(MediaFoundation.Rgb32));
        Assert.Equal("MJPG", MediaFoundation.SubtypeName(new Guid("47504a4d-0000-0010-8000-00aa00389b71")));
        var other = new Guid("11111111-2222-3333-4444-555555555555");
        Assert.Equal(other.ToString("B"), MediaFoundation.SubtypeName(other));
    }

    [Fact]
    public void A_picked_item_the_size_of_a_display_is_that_display_and_anything_else_a_window()
    {
        DisplayInfo[] displays =
        [
            new(1, @"\\.\DISPLAY2", 1920, 0, 1920, 1080, false),
            new(2, @"\\.\DISPLAY1", 0, 0, 1920, 1080, true),
            new(3, @"\\.\DISPLAY3", -2560, 0, 2560, 1440, false),
        ];

        // Two displays are 1920×1080, and the primary one is chosen even though it is listed
        // second. The 2560×1440 size is unique, and a size that matches no display counts as a
        // window with an empty name.
        Assert.Equal((ShareSurface.Monitor, @"\\.\DISPLAY1"), CaptureItems.Classify(1920, 1080, displays));
        Assert.Equal((ShareSurface.Monitor, @"\\.\DISPLAY3"), CaptureItems.Classify(2560, 1440, displays));
        Assert.Equal((ShareSurface.Window, ""), CaptureItems.Classify(1904, 1041, displays));
    }

    [Fact]
    public unsafe void A_stock_effect_is_handed_to_composition_as_its_id_properties_sources_and_animatable_names()
    {
        // A blur over a border effect gives the tear-off a property set and a single source.
        var blur = new GaussianBlurEffect { Source = new BorderEffect { Source = null! }, StandardDeviation = 6 };
        // The tear-off is a raw COM pointer, so its methods are called through vtable slots as
        // unmanaged stdcall function pointers.
        nint tearOff = D2D1InteropTearOff.Create(blur);

        Guid id;
        // Slot 3 writes the effect's Guid.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<nint, Guid*, int>)ComCall.Slot(tearOff, 3))(tearOff, &id));
        Assert.Equal(new Guid("1FEB6D69-2FE6-4AC9-8C58-1D7F93E7A6A5"), id);

        uint count;
        // Slot 5 reports three properties, and slot 8 reports one source, the border effect.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<nint, uint*, int>)ComCall.Slot(tearOff, 5))(tearOff, &count));
        Assert.Equal(3u, count);
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<nint, uint*, int>)ComCall.Slot(tearOff, 8))(tearOff, &count));
        Assert.Equal(1u, count);

        // index starts at 99, so the assertion proves that slot 4 wrote it.
        uint index = 99;
        int mapping = 0;
        // Slot 4 maps the animatable name blurAmount to property 0 with mapping 1.
        fixed (char* name = "blurAmount")
            Assert.Equal(0, ((delegate* unmanaged[Stdcall]<nint, char*, uint*, int*, int>)ComCall.Slot(tearOff, 4))(tearOff, name, &index, &mapping));
        Assert.Equal((0u, 1), (index, mapping));   // StandardDeviation, mapped directly
        // A name the effect does not animate is refused with E_INVALIDARG.
        fixed (char* name = "Saturation")
            Assert.Equal(unchecked((int)0x80070057), ((delegate* unmanaged[Stdcall]<nint, char*, uint*, int*, int>)ComCall.Slot(tearOff, 4))(tearOff, name, &index, &mapping));

        // Slot 2 is IUnknown's Release, and a count of 0 shows that the test held the only
        // reference.
        Assert.Equal(0u, ((delegate* unmanaged[Stdcall]<nint, uint>)ComCall.Slot(tearOff, 2))(tearOff));
    }

    [Fact]
    public void A_segmenter_without_its_model_is_not_made_and_says_why()
    {
        var lines = new List<string>();
        // Without the model file, Create returns null and logs a line explaining that the model
        // would not read.
        Assert.False(File.Exists(PersonSegmenter.ModelPath));
        Assert.Null(PersonSegmenter.Create(lines.Add, allowDirectML: false));
        Assert.Contains(lines, line => line.Contains("would not read"));
    }

    [Fact]
    public void The_build_carries_every_phrase_call_sound_and_chime_the_code_plays_and_the_toast_mark()
    {
        var library = new WindowsSoundLibrary();
        // These are all the clip names the code can ask for: one per call sound event, the four
        // chime resources, and every phrase in every language and voice.
        var names = Enum.GetValues<CallSounds.Event>().Select(CallSounds.ResourceName)
            .Concat([CallChime.TimerResource, CallChime.KnockResource, CallChime.ChatResource, CallChime.ConsentResource])
            .Concat(from language in Enum.GetValues<AppLanguage>() from voice in Enum.GetValues<Gender>()
                    from phrase in PhraseExtensions.AllCases select phrase.ClipName(language, voice));

        // The name is passed as the assertion message, so a failure names the missing resource.
        Assert.All(names, name => Assert.True(library.Contains(name), name));
        Assert.True(File.Exists(NotificationCentre.IconPath));
    }
}
