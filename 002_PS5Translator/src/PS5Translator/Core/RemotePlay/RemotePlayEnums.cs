/*
 * Remote Play enums for controller button bit flags, video codec and session state.
 */
using System;

namespace PS5Translator.Core.RemotePlay;

[Flags]
public enum Ps5ControllerButtons : uint
{
    None = 0u,
    Cross = 1u,
    Circle = 2u,
    Square = 4u,
    Triangle = 8u,
    L1 = 16u,
    R1 = 32u,
    L2 = 64u,
    R2 = 128u,
    Share = 256u,
    Options = 512u,
    L3 = 1024u,
    R3 = 2048u,
    DpadUp = 4096u,
    DpadDown = 8192u,
    DpadLeft = 16384u,
    DpadRight = 32768u,
}

public enum Ps5VideoCodec
{
    Unknown = 0,
    H264 = 1,
    Hevc = 2,
}

public enum RpSessionState
{
    Idle = 0,
    Connecting = 1,
    Streaming = 2,
    Paused = 3,
    Closed = 4,
}
