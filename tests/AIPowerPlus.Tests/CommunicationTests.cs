/*
 * Runs AppCommunication end to end against ProviderStub on a loopback port. One stub serves the
 * whole class through the class fixture, while ConfigTestBase gives each test its own data folder.
 * The constructor points api_base_url at the stub, sets keys and output paths, and Run registers
 * the model and calls AppCommunication.Run. The tests then compare the four-part result with what
 * the stub computes from each request: a chat reply echoes the user's text, speech is a tone whose
 * length follows the text, and an image is a one-colour PNG.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using AIPowerPlus.Stubs;

namespace AIPowerPlus.Tests;

/// <summary>
/// Starts the providers' stand-in in-process on a free port.
/// </summary>
public sealed class ProviderStubFixture : IDisposable {
    private readonly HttpListener _listener;
    public string Url { get; }

    /// <summary>
    /// Binding port 0 makes the OS pick a free port; the probe reads that port and releases it so
    /// ProviderStub.Start can listen on the same one.
    /// </summary>
    public ProviderStubFixture() {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        // Start returns at once with its accept loop on a background task; closing the listener in
        // Dispose makes the loop's wait fail and end.
        _listener = ProviderStub.Start(Url);
    }

    public void Dispose() {
        _listener.Close();
    }
}

/// <summary>
/// xUnit makes a new instance for each test but one fixture per class, so settings are per test and
/// the server is shared.
/// </summary>
public class CommunicationTests : ConfigTestBase, IClassFixture<ProviderStubFixture> {
    private static readonly string[] ApiKeys = ["openai_api_key", "claude_ai_api_key", "gemini_api_key"];

    /// <summary>
    /// The base constructor has already pointed XDG_DATA_HOME at this test's folder, so these
    /// settings land there and not in the user's real settings.
    /// </summary>
    public CommunicationTests(ProviderStubFixture stub) {
        Config.SaveConfig("api_base_url", stub.Url);
        foreach (var key in ApiKeys)
            Config.SaveConfig(key, "test-key");
        Config.SaveConfig("tts_audio_file_path", Path.Combine(DataHome, "out", "speech.wav"));
        Config.SaveConfig("image_generation_file_path", Path.Combine(DataHome, "out", "image.png"));
    }

    /// <summary>
    /// The fourth item is named AudioPath but also carries the saved image path in the image tests,
    /// and is "" for text replies.
    /// </summary>
    private Task<(string AiRole, string MainMessage, string ExtraMessage, string AudioPath)> Run(string role,
        string model, string provider, string type, string message, string text = "") {
        // Only an unknown model is registered; passing provider "" here is how
        // ModelInNoProviderListIsAnError gets a model with no provider.
        if (Config.FindModelProvider(model) == "")
            Config.AddAiModel(model, model, provider, type);
        var data = new AppCommunication.DataCommunication {
            AiRole = role,
            AiModel = model,
            InterfaceLanguage = "English",
            TranslationLanguage = "French",
            TtsVoice = "alloy",
            UserMessage = message,
            UserText = text,
            ImageResponseFormat = Config.ReadImageGenerationFilePath(model).Format
        };
        return new AppCommunication(Config, data).Run();
    }

    [Theory]
    [InlineData("gpt-4o", "openai")]
    [InlineData("claude-sonnet-4", "claude_ai")]
    [InlineData("gemini-2.5-flash", "google_gemini")]
    public async Task ChatReplyComesBackAsOutputAndExplanation(string model, string provider) {
        // The stub's reply puts USER_TEXT in the output tag and the current message in the
        // addition tag, so the expected tuple is (role, "Hello, world", "Keep it formal.", "")
        // with no file.
        var result = await Run("translator", model, provider, "text", "Keep it formal.", "Hello, world");

        Assert.Equal(("translator", "Hello, world", "Keep it formal.", ""), result);
    }

    [Fact]
    public async Task StoredTemperatureIsReadAlikeUnderACommaDecimalCulture() {
        // The temperature is stored with a dot; under de-DE the dot is a group separator, so
        // reading it with the current culture would give 7, which the stub rejects as above 2 for
        // this endpoint, and the tuple would not match.
        Config.SaveAiRoleConfig("translator", "ai_model_temperature", "0.7");
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try {
            var result = await Run("translator", "gpt-4o", "openai", "text", "Keep it formal.", "Hello, world");

            Assert.Equal(("translator", "Hello, world", "Keep it formal.", ""), result);
        }
        finally {
            // Restoring in finally keeps the German culture from leaking into later tests when an
            // assertion fails.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task TeacherLeavesTheUserTextOut() {
        // The stub falls back to the current message when the user_text tag is empty, so a main
        // message equal to "Explain verbs." shows that "Not sent." never reached the prompt.
        var result = await Run("teacher", "gpt-4o", "openai", "text", "Explain verbs.", "Not sent.");

        Assert.Equal(("teacher", "Explain verbs.", "Explain verbs.", ""), result);
    }

    [Theory]
    [InlineData("writer", "gpt-4o", "openai", "text", "Configuration error or API key missing.")]
    [InlineData("speaker", "tts-1", "openai", "tts", "OpenAI API key not found.")]
    [InlineData("speaker", "gemini-tts", "google_gemini", "tts", "Gemini API key not found.")]
    [InlineData("image_generation", "gpt-image-1", "openai", "image_generation", "OpenAI API key not found.")]
    [InlineData("image_generation", "imagen-4", "google_gemini", "image_generation", "Gemini API key not found.")]
    public async Task MissingApiKeyIsAnError(string role, string model, string provider, string type, string error) {
        // Blanking all three keys makes each case fail; the expected text differs by provider and
        // type, and a text model gets the generic message.
        foreach (var key in ApiKeys)
            Config.SaveConfig(key, "");

        var result = await Run(role, model, provider, type, "A fox.", "Hello");

        Assert.Equal((role, error, "error", ""), result);
    }

    [Fact]
    public async Task ModelInNoProviderListIsAnError() {
        var result = await Run("writer", "unknown-model", "", "text", "A story.");

        Assert.Equal(("writer", "Configuration error or API key missing.", "error", ""), result);
    }

    [Fact]
    public async Task HttpErrorBodyIsPassedBack() {
        // An empty message for the image role makes the stub answer 400 with its error JSON; the
        // test expects that body whole as MainMessage and "error" as ExtraMessage.
        var result = await Run("image_generation", "gpt-image-1", "openai", "image_generation", "");

        Assert.Equal("error", result.ExtraMessage);
        Assert.Equal("prompt must not be empty", JsonNode.Parse(result.MainMessage)?["error"]?["message"]?.GetValue<string>());
    }

    [Fact]
    public async Task OpenAiSpeechIsSavedAtATimestampedPath() {
        // Speech takes its input from UserText here, as the message is empty; the expected file
        // name is the configured stem "speech" plus an underscore and fourteen digits.
        var result = await Run("speaker", "tts-1", "openai", "tts", "", "Hello there");

        Assert.Equal(("speaker", "Audio generated", ""), (result.AiRole, result.MainMessage, result.ExtraMessage));
        Assert.Matches(@"^speech_\d{14}\.wav$", Path.GetFileName(result.AudioPath));
        Assert.Equal(Path.Combine(DataHome, "out"), Path.GetDirectoryName(result.AudioPath));
        Assert.Equal("RIFF"u8.ToArray(), File.ReadAllBytes(result.AudioPath)[..4]);
    }

    [Fact]
    public async Task GeminiSpeechPcmIsSavedAsWav() {
        // OpenAI speech is made first so its samples can be compared with Gemini's.
        var openAi = File.ReadAllBytes((await Run("speaker", "tts-1", "openai", "tts", "", "Hello there")).AudioPath);
        var result = await Run("speaker", "gemini-tts", "google_gemini", "tts", "", "Hello there");
        var wav = File.ReadAllBytes(result.AudioPath);

        Assert.EndsWith(".wav", result.AudioPath);
        Assert.Equal("RIFF"u8.ToArray(), wav[..4]);
        Assert.Equal("WAVEfmt "u8.ToArray(), wav[8..16]);
        // These checks read the 44-byte WAV header: one channel, 24,000 Hz, 16 bits per sample,
        // and a data size equal to everything after the header.
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(22)));
        Assert.Equal(24000, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24)));
        Assert.Equal(16, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(34)));
        Assert.Equal(wav.Length - 44, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(40)));
        // The stand-in speaks the same samples on both providers' endpoints.
        Assert.Equal(openAi[44..], wav[44..]);
    }

    [Theory]
    [InlineData("gpt-image-1", "openai")]
    [InlineData("imagen-4.0-generate-001", "google_gemini")]
    [InlineData("gemini-2.5-flash-image", "google_gemini")]
    public async Task ImageIsSavedWhereTheImagePathSays(string model, string provider) {
        var result = await Run("image_generation", model, provider, "image_generation", "A red fox.");
        // Only the folder is compared, because the saved file name gains a timestamp suffix.
        var expected = Config.ReadImageGenerationFilePath(model).FilePath;

        Assert.Equal(("image_generation", "Image saved successfully.", ""),
            (result.AiRole, result.MainMessage, result.ExtraMessage));
        Assert.Equal(Path.GetDirectoryName(expected), Path.GetDirectoryName(result.AudioPath));
        Assert.Matches(@"^image_\d{14}\.png$", Path.GetFileName(result.AudioPath));
        // These four bytes open the PNG signature that the stub writes.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(result.AudioPath)[..4]);
    }
}
