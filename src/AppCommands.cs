using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AIPowerPlus;

/// <summary>
/// Helper commands shared by the application classes
/// </summary>
public static class AppCommands {
    private const string RandomStringChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// Makes a random string of letters and digits
    /// </summary>
    /// <param name="length">Number of characters</param>
    /// <returns>The random string</returns>
    public static string GetRandomString(int length) {
        return RandomNumberGenerator.GetString(RandomStringChars, length);
    }

    /// <summary>
    /// Writes 16-bit signed little-endian mono PCM at 24,000 Hz to a WAV file
    /// </summary>
    /// <param name="filePath">Path of the WAV file</param>
    /// <param name="pcmData">The raw PCM samples</param>
    public static async Task WritePcmToWavFileAsync(string filePath, byte[] pcmData) {
        const int sampleRate = 24000;
        const short channels = 1;
        const short bitsPerSample = 16;
        const short blockAlign = channels * bitsPerSample / 8;

        await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        await using (var writer = new BinaryWriter(fileStream, Encoding.ASCII, true)) {
            writer.Write("RIFF"u8);
            writer.Write(36 + pcmData.Length);
            writer.Write("WAVE"u8);
            writer.Write("fmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write(channels);
            writer.Write(sampleRate);
            writer.Write(sampleRate * blockAlign);
            writer.Write(blockAlign);
            writer.Write(bitsPerSample);
            writer.Write("data"u8);
            writer.Write(pcmData.Length);
        }

        await fileStream.WriteAsync(pcmData);
    }
}
