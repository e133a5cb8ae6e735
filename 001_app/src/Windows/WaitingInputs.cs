using System;
using Taltenor.Core.CallKitCore;
using static Taltenor.Core.CallKitCore.CallSession;

namespace Taltenor.App.Windows;

/// <summary>
/// The inputs that may refill a reused waiting field in place.
/// </summary>
internal sealed record WaitingInputs(
    string RoomName,
    int OccupantCount,
    KnockAnswer Answer,
    string DisplayName,
    Uri? AvatarUrl,
    bool IsMicrophoneEnabled,
    bool IsCameraEnabled,
    Action OnToggleMicrophone,
    Action OnToggleCamera,
    Action OnKnockAgain,
    Action OnLeave);
