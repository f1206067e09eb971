namespace EvtaTec.Transcription
{
    /// <summary>
    /// The Whisper ggml models the app knows by name; WhisperModelProvider maps each to its file.
    /// </summary>
    public enum GgmlModelType
    {
        Tiny,
        Base,
        Small,
        Medium,
        LargeV3,
        LargeV3Turbo
    }
}
