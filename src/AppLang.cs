namespace AIPowerPlus;

/// <summary>
/// The app language resource: the lists of file suffixes that the output paths accept
/// </summary>
public class AppLang {
    // Suffixes keep their dot; AppConfiguration strips it and lower-cases them.
    public List<string> ListTtsAudioFileSuffix { get; } = [".mp3", ".opus", ".aac", ".flac", ".wav", ".pcm"];
    public List<string> ListImageFileSuffix { get; } = [".png", ".jpg", ".webp"];
}
