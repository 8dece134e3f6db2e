using System.IO;

namespace AIPowerPlus;

/// <summary>
/// A class for managing application configuration settings
/// </summary>
public class AppConfiguration {
    // Private reference to app language resource
    private readonly AppLang _appLang;

    /// <param name="lang">The app language resource</param>
    public AppConfiguration(AppLang lang) {
        _appLang = lang;
    }

    #region Constant

    // Configuration keys
    private const string KeyOpenaiModels = "openai_models";
    private const string KeyClaudeAiModels = "claude_ai_models";
    private const string KeyGoogleGeminiModels = "google_gemini_models";
    private const string KeyTextModels = "text_models";
    private const string KeyTtsModels = "tts_models";
    private const string KeyImageGenerationModels = "image_generation_models";

    #endregion

    #region Private Helper Methods

    /// <summary>
    /// Reads or creates the application configuration folder path
    /// </summary>
    /// <returns>The full path to the application configuration folder</returns>
    private string ReadAppConfigFolderPath() {
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var configFolder = Path.Combine(appDataPath, "AIPowerPlus");
        // CreateDirectory does nothing if the folder exists, so every read or write may call this
        // without checking first.
        Directory.CreateDirectory(configFolder);
        return configFolder;
    }

    /// <summary>
    /// Reads or creates the main application configuration file path
    /// </summary>
    /// <returns>The full path to the main application configuration file</returns>
    private string ReadAppConfigFilePath() {
        var configFolder = ReadAppConfigFolderPath();
        return Path.Combine(configFolder, "AIPowerPlus.ini");
    }

    /// <summary>
    /// Reads a value from a configuration file
    /// </summary>
    /// <param name="filePath">Path to the configuration file</param>
    /// <param name="key">Configuration key to read</param>
    /// <returns>The configuration value or empty string if not found</returns>
    private string ReadValueFromFile(string filePath, string key) {
        if (!File.Exists(filePath))
            return string.Empty;

        foreach (var line in File.ReadAllLines(filePath)) {
            // The split is limited to two parts, so a value may itself contain '='; for example "k
            // = a=b" reads as "a=b".
            var parts = line.Split('=', 2);
            // Keys are compared after trimming and are case-sensitive; the first matching line
            // wins, so later duplicates are ignored.
            if (parts.Length == 2 && parts[0].Trim() == key)
                return parts[1].Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Writes a key-value pair to a configuration file
    /// </summary>
    /// <param name="filePath">Path to the configuration file</param>
    /// <param name="key">Configuration key to write</param>
    /// <param name="value">The value to write</param>
    private void WriteValueToFile(string filePath, string key, string value) {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var lines = new List<string>();
        var keyUpdated = false;

        if (File.Exists(filePath)) {
            lines = File.ReadAllLines(filePath).ToList();

            for (var i = 0; i < lines.Count; i++)
                if (!string.IsNullOrWhiteSpace(lines[i])) {
                    var parts = lines[i].Split('=', 2);
                    if (parts.Length == 2 && parts[0].Trim() == key) {
                        // Only the first matching line is rewritten; any later duplicate lines for
                        // the key stay in the file unchanged.
                        lines[i] = $"{key} = {value}";
                        keyUpdated = true;
                        break;
                    }
                }
        }

        // A key that is absent is appended at the end, so a new file is created with this single
        // line.
        if (!keyUpdated)
            lines.Add($"{key} = {value}");

        // The whole file is rewritten, so there is no locking or merge between concurrent writers.
        File.WriteAllLines(filePath, lines);
    }

    #endregion

    #region Configuration Operations

    /// <summary>
    /// Reads a configuration value from the main config file
    /// </summary>
    /// <param name="appConfigName">Configuration name to read</param>
    /// <returns>The configuration value</returns>
    public string ReadConfig(string appConfigName) {
        var filePath = ReadAppConfigFilePath();
        return ReadValueFromFile(filePath, appConfigName);
    }

    /// <summary>
    /// Saves a configuration value to the main config file
    /// </summary>
    /// <param name="appConfigName">The configuration name</param>
    /// <param name="appConfigValue">The configuration value</param>
    public void SaveConfig(string appConfigName, string appConfigValue) {
        var filePath = ReadAppConfigFilePath();
        WriteValueToFile(filePath, appConfigName, appConfigValue);
    }

    #endregion

    #region Model Management Methods

    /// <summary>
    /// Reads the list of models for each provider
    /// </summary>
    /// <returns>Tuple containing lists of models for OpenAI, Claude, and Gemini</returns>
    public (List<string> OpenAiModels, List<string> ClaudeModels, List<string> GeminiModels) ReadProviderModels() {
        var openaiList = ReadConfig(KeyOpenaiModels);
        var claudeList = ReadConfig(KeyClaudeAiModels);
        var geminiList = ReadConfig(KeyGoogleGeminiModels);

        // Only null or empty is treated as no list; the blank-entry removal below then drops
        // pieces left by stray commas such as "a,,b".
        var openAiModels = string.IsNullOrEmpty(openaiList) ? [] : openaiList.Split(',').ToList();
        var claudeModels = string.IsNullOrEmpty(claudeList) ? [] : claudeList.Split(',').ToList();
        var geminiModels = string.IsNullOrEmpty(geminiList) ? [] : geminiList.Split(',').ToList();

        openAiModels.RemoveAll(string.IsNullOrWhiteSpace);
        claudeModels.RemoveAll(string.IsNullOrWhiteSpace);
        geminiModels.RemoveAll(string.IsNullOrWhiteSpace);

        return (openAiModels, claudeModels, geminiModels);
    }

    /// <summary>
    /// Saves models for each provider
    /// </summary>
    /// <param name="openai">List of OpenAI models</param>
    /// <param name="claude">List of Claude models</param>
    /// <param name="gemini">List of Gemini models</param>
    private void SaveProviderModels(List<string> openai, List<string> claude, List<string> gemini) {
        // Model names are joined with commas and nothing is escaped, so a name containing a comma
        // is read back as two names.
        SaveConfig(KeyOpenaiModels, string.Join(",", openai));
        SaveConfig(KeyClaudeAiModels, string.Join(",", claude));
        SaveConfig(KeyGoogleGeminiModels, string.Join(",", gemini));
    }

    /// <summary>
    /// Reads the list of models by their type
    /// </summary>
    /// <returns>Tuple containing lists of text, TTS, and image generation models</returns>
    public (List<string> TextModels, List<string> TtsModels, List<string> ImageModels) ReadTypedModels() {
        var textList = ReadConfig(KeyTextModels);
        var ttsList = ReadConfig(KeyTtsModels);
        var imageList = ReadConfig(KeyImageGenerationModels);

        var textModels = string.IsNullOrEmpty(textList) ? [] : textList.Split(',').ToList();
        var ttsModels = string.IsNullOrEmpty(ttsList) ? [] : ttsList.Split(',').ToList();
        var imageModels = string.IsNullOrEmpty(imageList) ? [] : imageList.Split(',').ToList();

        textModels.RemoveAll(string.IsNullOrWhiteSpace);
        ttsModels.RemoveAll(string.IsNullOrWhiteSpace);
        imageModels.RemoveAll(string.IsNullOrWhiteSpace);

        return (textModels, ttsModels, imageModels);
    }

    /// <summary>
    /// Saves models by their type
    /// </summary>
    /// <param name="text">List of text models</param>
    /// <param name="tts">List of TTS models</param>
    /// <param name="image">List of image generation models</param>
    private void SaveTypedModels(List<string> text, List<string> tts, List<string> image) {
        SaveConfig(KeyTextModels, string.Join(",", text));
        SaveConfig(KeyTtsModels, string.Join(",", tts));
        SaveConfig(KeyImageGenerationModels, string.Join(",", image));
    }

    /// <summary>
    /// Adds a new AI model with its provider and type
    /// </summary>
    /// <param name="aiModelCustomName">Custom display name</param>
    /// <param name="aiModelName">Actual model identifier</param>
    /// <param name="provider">AI provider (openai, claude_ai, google_gemini)</param>
    /// <param name="modelType">Model type (text, tts, image_generation)</param>
    public void AddAiModel(string aiModelCustomName, string aiModelName, string provider, string modelType) {
        // Update model names list
        var customNames = ReadConfig("ai_model_custom_names");
        var modelNames = ReadConfig("ai_model_names");

        // Custom names and model names are appended together so that they stay at the same index
        // in their two lists.
        SaveConfig("ai_model_custom_names",
            string.IsNullOrEmpty(customNames) ? aiModelCustomName : $"{customNames},{aiModelCustomName}");
        SaveConfig("ai_model_names", string.IsNullOrEmpty(modelNames) ? aiModelName : $"{modelNames},{aiModelName}");

        // Update provider lists
        var (openaiList, claudeList, geminiList) = ReadProviderModels();

        // An unknown provider or type string leaves every list unchanged, yet the name lists were
        // already extended above.
        switch (provider) {
            case "openai":
                // Provider and type lists hold each identifier once, while the name lists above
                // accept duplicates.
                if (!openaiList.Contains(aiModelName))
                    openaiList.Add(aiModelName);
                break;
            case "claude_ai":
                if (!claudeList.Contains(aiModelName))
                    claudeList.Add(aiModelName);
                break;
            case "google_gemini":
                if (!geminiList.Contains(aiModelName))
                    geminiList.Add(aiModelName);
                break;
        }

        SaveProviderModels(openaiList, claudeList, geminiList);

        // Update type lists
        var (textList, ttsList, imageList) = ReadTypedModels();

        switch (modelType) {
            case "text":
                if (!textList.Contains(aiModelName))
                    textList.Add(aiModelName);
                break;
            case "tts":
                if (!ttsList.Contains(aiModelName))
                    ttsList.Add(aiModelName);
                break;
            case "image_generation":
                if (!imageList.Contains(aiModelName))
                    imageList.Add(aiModelName);
                break;
        }

        SaveTypedModels(textList, ttsList, imageList);
    }

    /// <summary>
    /// Reads AI model information
    /// </summary>
    /// <returns>Tuple containing lists of custom names and actual model names</returns>
    public (List<string> CustomNames, List<string> ModelNames) ReadAiModels() {
        var customNames = ReadConfig("ai_model_custom_names");
        var modelNames = ReadConfig("ai_model_names");

        // An empty custom-name list returns two empty lists even when model names are stored;
        // otherwise both lists come from the same comma split, so a name containing a comma shifts
        // every later index and the two lists no longer pair up.
        if (string.IsNullOrEmpty(customNames))
            return ([], []);

        // Unlike the provider and type lists, blank entries are kept here, because removing them
        // would shift indexes that ModifyAiModel and RemoveAiModel use to pair a custom name with
        // its model name.
        return (customNames.Split(',').ToList(), modelNames.Split(',').ToList());
    }

    /// <summary>
    /// Modifies an existing AI model
    /// </summary>
    /// <param name="index">Index of the model to modify</param>
    /// <param name="newCustomName">New custom display name</param>
    /// <param name="newName">New actual model identifier</param>
    /// <param name="newProvider">New provider</param>
    /// <param name="newModelType">New model type</param>
    public void ModifyAiModel(int index, string newCustomName, string newName, string newProvider, string newModelType) {
        var (customNames, modelNames) = ReadAiModels();

        // The bound is checked against the custom names only; if the stored model-name list is
        // shorter, the modelNames[index] lookup below throws.
        if (index < 0 || index >= customNames.Count)
            return;

        // The old identifier is captured before it is overwritten, because it is the key used to
        // remove the model from the provider and type lists.
        var oldModelName = modelNames[index];

        // Update name lists
        customNames[index] = newCustomName;
        modelNames[index] = newName;

        SaveConfig("ai_model_custom_names", string.Join(",", customNames));
        SaveConfig("ai_model_names", string.Join(",", modelNames));

        // Update provider lists
        var (openaiList, claudeList, geminiList) = ReadProviderModels();

        // Remove from all provider lists
        openaiList.Remove(oldModelName);
        claudeList.Remove(oldModelName);
        geminiList.Remove(oldModelName);

        // Add to appropriate provider list
        switch (newProvider) {
            case "openai":
                if (!openaiList.Contains(newName))
                    openaiList.Add(newName);
                break;
            case "claude_ai":
                if (!claudeList.Contains(newName))
                    claudeList.Add(newName);
                break;
            case "google_gemini":
                if (!geminiList.Contains(newName))
                    geminiList.Add(newName);
                break;
        }

        SaveProviderModels(openaiList, claudeList, geminiList);

        // Update type lists
        var (textList, ttsList, imageList) = ReadTypedModels();

        // Remove from all type lists
        textList.Remove(oldModelName);
        ttsList.Remove(oldModelName);
        imageList.Remove(oldModelName);

        // Add to appropriate type list
        switch (newModelType) {
            case "text":
                if (!textList.Contains(newName))
                    textList.Add(newName);
                break;
            case "tts":
                if (!ttsList.Contains(newName))
                    ttsList.Add(newName);
                break;
            case "image_generation":
                if (!imageList.Contains(newName))
                    imageList.Add(newName);
                break;
        }

        SaveTypedModels(textList, ttsList, imageList);
    }

    /// <summary>
    /// Removes an AI model
    /// </summary>
    /// <param name="index">Index of the model to remove</param>
    public void RemoveAiModel(int index) {
        var (customNames, modelNames) = ReadAiModels();

        if (index < 0 || index >= customNames.Count)
            return;

        var modelNameToRemove = modelNames[index];

        // Remove from name lists
        customNames.RemoveAt(index);
        modelNames.RemoveAt(index);

        SaveConfig("ai_model_custom_names", string.Join(",", customNames));
        SaveConfig("ai_model_names", string.Join(",", modelNames));

        // Remove from provider lists
        var (openaiList, claudeList, geminiList) = ReadProviderModels();
        openaiList.Remove(modelNameToRemove);
        claudeList.Remove(modelNameToRemove);
        geminiList.Remove(modelNameToRemove);
        SaveProviderModels(openaiList, claudeList, geminiList);

        // Remove from type lists
        var (textList, ttsList, imageList) = ReadTypedModels();
        textList.Remove(modelNameToRemove);
        ttsList.Remove(modelNameToRemove);
        imageList.Remove(modelNameToRemove);
        SaveTypedModels(textList, ttsList, imageList);
    }

    /// <summary>
    /// Finds the provider for a given model
    /// </summary>
    /// <param name="modelName">The model name to search for</param>
    /// <returns>Provider name or empty string</returns>
    public string FindModelProvider(string modelName) {
        var (openai, claude, gemini) = ReadProviderModels();

        // The provider lists are searched in a fixed order, so an identifier found in several
        // lists resolves to the first one.
        if (openai.Contains(modelName)) return "openai";
        if (claude.Contains(modelName)) return "claude_ai";
        if (gemini.Contains(modelName)) return "google_gemini";

        return string.Empty;
    }

    /// <summary>
    /// Finds the type for a given model
    /// </summary>
    /// <param name="modelName">The model name to search for</param>
    /// <returns>Model type or empty string</returns>
    public string FindModelType(string modelName) {
        var (text, tts, image) = ReadTypedModels();

        if (text.Contains(modelName)) return "text";
        if (tts.Contains(modelName)) return "tts";
        if (image.Contains(modelName)) return "image_generation";

        return string.Empty;
    }

    #endregion

    #region AI Role Configuration

    /// <summary>
    /// Gets the configuration file path for an AI role
    /// </summary>
    /// <param name="aiRole">The AI role</param>
    /// <returns>Path to the role configuration file</returns>
    private string ReadAiRoleConfigFilePath(string aiRole) {
        var folder = ReadAppConfigFolderPath();
        // The role string goes straight into the file name, so each distinct role has its own file
        // in the configuration folder.
        return Path.Combine(folder, $"{aiRole}_config.ini");
    }

    /// <summary>
    /// Reads a configuration value for an AI role
    /// </summary>
    /// <param name="aiRole">The AI role</param>
    /// <param name="configName">Configuration name to read</param>
    /// <returns>The configuration value</returns>
    public string ReadAiRoleConfig(string aiRole, string configName) {
        var filePath = ReadAiRoleConfigFilePath(aiRole);
        return ReadValueFromFile(filePath, configName);
    }

    /// <summary>
    /// Saves a configuration value for an AI role
    /// </summary>
    /// <param name="aiRole">The AI role</param>
    /// <param name="configName">Configuration name to save</param>
    /// <param name="configValue">The configuration value</param>
    public void SaveAiRoleConfig(string aiRole, string configName, string configValue) {
        var filePath = ReadAiRoleConfigFilePath(aiRole);
        WriteValueToFile(filePath, configName, configValue);
    }

    #endregion

    #region AI Guidelines

    /// <summary>
    /// Gets the guideline file paths for an AI role
    /// </summary>
    /// <param name="aiRole">The AI role</param>
    /// <returns>Tuple containing paths to role description and requirements files</returns>
    private (string RoleDescPath, string RequirementsPath) ReadAiGuidelinesFilePath(string aiRole) {
        var folder = ReadAppConfigFolderPath();
        return (
            Path.Combine(folder, $"{aiRole}_role_description.ini"),
            Path.Combine(folder, $"{aiRole}_requirements.ini")
        );
    }

    /// <summary>
    /// Reads AI guidelines for an AI role
    /// </summary>
    /// <param name="aiRole">The AI role</param>
    /// <returns>Tuple containing role description and requirements</returns>
    public (string RoleDescription, string Requirements) ReadAiGuidelines(string aiRole) {
        var (roleDescPath, requirementsPath) = ReadAiGuidelinesFilePath(aiRole);

        // A missing guideline file reads as an empty string rather than throwing.
        var roleDescription = File.Exists(roleDescPath) ? File.ReadAllText(roleDescPath) : string.Empty;
        var requirements = File.Exists(requirementsPath) ? File.ReadAllText(requirementsPath) : string.Empty;

        return (roleDescription, requirements);
    }

    /// <summary>
    /// Saves AI guidelines for an AI role
    /// </summary>
    /// <param name="aiRole">The AI role</param>
    /// <param name="type">Type of guideline (role_description or requirements)</param>
    /// <param name="value">The guideline value</param>
    public void SaveAiGuidelines(string aiRole, string type, string value) {
        var (roleDescPath, requirementsPath) = ReadAiGuidelinesFilePath(aiRole);
        string filePath;
        switch (type) {
            case "role_description":
                filePath = roleDescPath;
                break;
            case "requirements":
                filePath = requirementsPath;
                break;
            // An unrecognised guideline type writes nothing.
            default:
                return;
        }

        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        File.WriteAllText(filePath, value);
    }

    #endregion

    #region Output File Paths

    /// <summary>
    /// Gets the TTS audio file path with appropriate format for the model
    /// </summary>
    /// <param name="aiModel">The AI model name</param>
    /// <returns>Tuple containing file path and format</returns>
    public (string FilePath, string Format) ReadTtsAudioFilePath(string aiModel) {
        var audioFilePath = ReadConfig("tts_audio_file_path");

        // Default to Documents folder if not set
        if (string.IsNullOrEmpty(audioFilePath))
            audioFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "tts_audio.mp3"
            );

        string fileFormat;
        var provider = FindModelProvider(aiModel);

        // Special case for Google Gemini which returns WAV format
        if (provider == "google_gemini") {
            // Gemini output always gets a ".wav" extension, whatever extension was configured; for
            // example "speech.mp3" becomes "speech.wav".
            audioFilePath = Path.ChangeExtension(audioFilePath, ".wav");
            fileFormat = "wav";
        } else {
            // Extract file format and ensure it's valid
            var fileSuffix = Path.GetExtension(audioFilePath).TrimStart('.').ToLower();
            // Suffixes from the language resource are compared without their dot and in lower
            // case, so ".MP3" and "mp3" match the same entry.
            var validSuffixes = _appLang.ListTtsAudioFileSuffix.Select(s => s.TrimStart('.').ToLower()).ToList();

            if (!validSuffixes.Contains(fileSuffix)) {
                // Default to mp3 for unsupported formats
                fileSuffix = "mp3";
                audioFilePath = Path.ChangeExtension(audioFilePath, ".mp3");
            }

            fileFormat = fileSuffix;
        }

        return (audioFilePath, fileFormat);
    }

    /// <summary>
    /// Gets the image generation file path with appropriate format for the model
    /// </summary>
    /// <param name="aiModel">The AI model name</param>
    /// <returns>Tuple containing file path and format</returns>
    public (string FilePath, string Format) ReadImageGenerationFilePath(string aiModel) {
        var imageFilePath = ReadConfig("image_generation_file_path");

        // Default to Pictures folder if not set
        if (string.IsNullOrEmpty(imageFilePath))
            imageFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "generated_image.png"
            );

        var fileFormat = Path.GetExtension(imageFilePath).TrimStart('.').ToLower();
        var provider = FindModelProvider(aiModel);

        // Normalize jpg to jpeg
        if (fileFormat == "jpg") fileFormat = "jpeg";

        // Check valid formats by provider
        if (provider == "openai") {
            // This model alone also accepts jpeg; other OpenAI models are limited to png or webp.
            if (aiModel == "gpt-image-1") {
                if (!new List<string> { "png", "jpeg", "webp" }.Contains(fileFormat))
                    fileFormat = "png";
            }
            else {
                if (!new List<string> { "png", "webp" }.Contains(fileFormat))
                    fileFormat = "png";
            }
        }
        else {
            var validSuffixes = _appLang.ListImageFileSuffix.Select(s => s.TrimStart('.').ToLower()).ToList();

            // The second test lets "jpeg" (normalised from "jpg" above) pass when the language's
            // image suffixes hold "jpg"; any other unlisted format falls back to png.
            if (!validSuffixes.Contains(fileFormat) && !(fileFormat == "jpeg" && validSuffixes.Contains("jpg")))
                fileFormat = "png";
        }

        // The jpeg format is written with a ".jpg" extension; for example "out.JPG" gives format
        // "jpeg" and the path "out.jpg".
        imageFilePath = Path.ChangeExtension(imageFilePath, fileFormat == "jpeg" ? ".jpg" : "." + fileFormat);
        return (imageFilePath, fileFormat);
    }

    #endregion

    #region Utility Methods

    /// <summary>
    /// Gets the text type associated with an AI role
    /// </summary>
    /// <param name="aiRole">The AI role to get the type for</param>
    /// <returns>The text type string</returns>
    public string ReadAiTextType(string aiRole) {
        // Any role not listed maps to the generic "text" type.
        return aiRole switch {
            "translator" => "translation",
            "writing_helper" => "modified_text",
            "writer" => "written_text",
            _ => "text"
        };
    }

    #endregion

    #region Temp Folder Management

    /// <summary>
    /// Gets or creates the temp folder path
    /// </summary>
    /// <returns>The full path to the temp folder</returns>
    public string ReadTempFolderPath() {
        // Create temp folder in the application configuration folder
        var configFolder = ReadAppConfigFolderPath();
        var tempFolder = Path.Combine(configFolder, "temp");
        Directory.CreateDirectory(tempFolder);

        return tempFolder;
    }

    /// <summary>
    /// Clears all files and folders within the temp directory without deleting the directory itself
    /// </summary>
    /// <remarks>
    /// An I/O error stops the clearing and is ignored.
    /// </remarks>
    /// <exception cref="UnauthorizedAccessException">Thrown when the calling process does not have the required permissions to delete the files or subfolders.</exception>
    public void ClearTempFolder() {
        var tempPath = ReadTempFolderPath();

        // The folder was just created by ReadTempFolderPath, so this check only matters if it is
        // removed in between.
        if (!Directory.Exists(tempPath))
            return;

        try {
            var di = new DirectoryInfo(tempPath);
            // Files are deleted before subfolders; the first IOException stops the loop, leaving
            // the remaining entries in place.
            foreach (var file in di.GetFiles())
                file.Delete();

            foreach (var subDir in di.GetDirectories())
                subDir.Delete(true);
        }
        catch (IOException) {
        }
    }

    #endregion
}
