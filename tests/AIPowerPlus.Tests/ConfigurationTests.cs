/*
 * Checks AppConfiguration in a fresh data folder for each test, given by ConfigTestBase. It covers
 * key-value settings in AIPowerPlus.ini, the model registry with its per-provider lists, per-role
 * settings and guidelines, the rules that pick output paths and formats, and the temp folder.
 * Where the stored format matters, the tests also read files from disk directly.
 */
namespace AIPowerPlus.Tests;

public class ConfigurationTests : ConfigTestBase {
    [Fact]
    public void SettingIsSavedAndReadBackFromTheSettingsFile() {
        Config.SaveConfig("interface_language", "English");
        // Saving a key twice must leave one line holding the last value, as the file read below
        // shows.
        Config.SaveConfig("interface_language", "French");
        // A value containing "=" is read back whole, so only the first "=" separates key from
        // value.
        Config.SaveConfig("note", "a=b");

        Assert.Equal("French", Config.ReadConfig("interface_language"));
        Assert.Equal("a=b", Config.ReadConfig("note"));
        // An unknown key reads as "" rather than failing.
        Assert.Equal("", Config.ReadConfig("missing"));
        // Lines are written as "key = value" in the order keys were first saved.
        Assert.Equal(["interface_language = French", "note = a=b"],
            File.ReadAllLines(Path.Combine(DataHome, "AIPowerPlus", "AIPowerPlus.ini")));
    }

    [Fact]
    public void ModelRegistryFollowsAddModifyAndRemove() {
        Config.AddAiModel("GPT", "gpt-4o", "openai", "text");
        Config.AddAiModel("Voice", "gemini-tts", "google_gemini", "tts");

        AssertModels(["GPT", "Voice"], ["gpt-4o", "gemini-tts"]);
        Assert.Equal("openai", Config.FindModelProvider("gpt-4o"));
        Assert.Equal("tts", Config.FindModelType("gemini-tts"));

        // Index 0 is the first model added; ModifyAiModel replaces all four fields, so "gpt-4o"
        // then resolves to "" for both provider and type.
        Config.ModifyAiModel(0, "Claude", "claude-x", "claude_ai", "image_generation");

        AssertModels(["Claude", "Voice"], ["claude-x", "gemini-tts"]);
        Assert.Equal("", Config.FindModelProvider("gpt-4o"));
        Assert.Equal("", Config.FindModelType("gpt-4o"));
        Assert.Equal("claude_ai", Config.FindModelProvider("claude-x"));
        Assert.Equal("image_generation", Config.FindModelType("claude-x"));

        // Removing index 1 drops "Voice", and the per-provider lists follow: ClaudeModels holds
        // only "claude-x" and GeminiModels is empty.
        Config.RemoveAiModel(1);

        AssertModels(["Claude"], ["claude-x"]);
        Assert.Equal("", Config.FindModelProvider("gemini-tts"));
        Assert.Equal("", Config.FindModelType("gemini-tts"));
        Assert.Equal(["claude-x"], Config.ReadProviderModels().ClaudeModels);
        Assert.Empty(Config.ReadProviderModels().GeminiModels);
    }

    private void AssertModels(List<string> customNames, List<string> modelNames) {
        var models = Config.ReadAiModels();
        Assert.Equal(customNames, models.CustomNames);
        Assert.Equal(modelNames, models.ModelNames);
    }

    [Fact]
    public void RoleSettingsAreKeptPerRole() {
        Config.SaveAiRoleConfig("translator", "ai_model_temperature", "0.7");

        Assert.Equal("0.7", Config.ReadAiRoleConfig("translator", "ai_model_temperature"));
        // A role with nothing saved reads as "", so settings never leak between roles.
        Assert.Equal("", Config.ReadAiRoleConfig("writer", "ai_model_temperature"));
    }

    [Fact]
    public void GuidelinesAreSavedByTypeAndAnUnknownTypeWritesNothing() {
        Config.SaveAiGuidelines("teacher", "role_description", "Be kind.");
        Config.SaveAiGuidelines("teacher", "requirements", "Keep it short.");
        // The unknown type "other" must add no file, leaving the folder at two files.
        Config.SaveAiGuidelines("teacher", "other", "Ignored.");

        Assert.Equal(("Be kind.", "Keep it short."), Config.ReadAiGuidelines("teacher"));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(DataHome, "AIPowerPlus")).Length);
    }

    [Fact]
    public void SpeechPathFollowsTheProviderAndTheListedSuffixes() {
        Config.AddAiModel("Gemini voice", "gemini-tts", "google_gemini", "tts");
        Config.AddAiModel("OpenAI voice", "tts-1", "openai", "tts");
        var folder = Path.Combine(DataHome, "out");

        Config.SaveConfig("tts_audio_file_path", Path.Combine(folder, "speech.FLAC"));
        // For a google_gemini model the path becomes .wav whatever suffix is configured, so
        // "speech.FLAC" reads as "speech.wav".
        Assert.Equal((Path.Combine(folder, "speech.wav"), "wav"), Config.ReadTtsAudioFilePath("gemini-tts"));
        // For openai a listed suffix is kept as written, "speech.FLAC", while the format is
        // lower-cased without its dot, "flac".
        Assert.Equal((Path.Combine(folder, "speech.FLAC"), "flac"), Config.ReadTtsAudioFilePath("tts-1"));

        Config.SaveConfig("tts_audio_file_path", Path.Combine(folder, "speech.xyz"));
        // A suffix not in ListTtsAudioFileSuffix falls back to .mp3.
        Assert.Equal((Path.Combine(folder, "speech.mp3"), "mp3"), Config.ReadTtsAudioFilePath("tts-1"));
    }

    /// <summary>
    /// The cases give: gpt-image-1 turns .JPG into .jpg with format "jpeg"; dall-e-3 turns .jpg
    /// into .png; imagen-4 keeps .jpg; and an unlisted .txt becomes .png.
    /// </summary>
    [Theory]
    [InlineData("gpt-image-1", "openai", "out.JPG", "out.jpg", "jpeg")]
    [InlineData("dall-e-3", "openai", "out.jpg", "out.png", "png")]
    [InlineData("imagen-4", "google_gemini", "out.jpg", "out.jpg", "jpeg")]
    [InlineData("imagen-4", "google_gemini", "out.txt", "out.png", "png")]
    public void ImagePathFollowsTheProviderRules(string model, string provider, string configured, string expected,
        string format) {
        Config.AddAiModel(model, model, provider, "image_generation");
        Config.SaveConfig("image_generation_file_path", Path.Combine(DataHome, configured));

        Assert.Equal((Path.Combine(DataHome, expected), format), Config.ReadImageGenerationFilePath(model));
    }

    [Fact]
    public void TempFolderIsClearedButKept() {
        // The test writes into the returned folder at once, so ReadTempFolderPath must leave it
        // existing.
        var temp = Config.ReadTempFolderPath();
        File.WriteAllText(Path.Combine(temp, "a.txt"), "a");
        Directory.CreateDirectory(Path.Combine(temp, "sub"));
        File.WriteAllText(Path.Combine(temp, "sub", "b.txt"), "b");

        // Files and subfolders are both removed, but the folder itself stays at the same path.
        Config.ClearTempFolder();

        Assert.Equal(Path.Combine(DataHome, "AIPowerPlus", "temp"), temp);
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }
}
