/*
 * Immutable records carry one capture session's settings and pair them with an output path.
 */
namespace FrameNote;

/// <summary>
/// FileName is optional and defaults to null when omitted.
/// </summary>
public sealed record RecordOptions(
    int X,
    int Y,
    int Width,
    int Height,
    int Fps,
    bool WindowsAudio,
    bool DawAudio,
    float WindowsGain,
    float DawGain,
    int AudioOffsetMs,
    string Folder,
    bool Cursor,
    bool HighQuality,
    string? FileName = null);

public sealed record SessionInfo(RecordOptions Options, string Output);
