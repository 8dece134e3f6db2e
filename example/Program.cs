// Runs one request as a calling program does:
// dotnet run --project example -- ROLE MODEL PROVIDER TYPE MESSAGE [TEXT]
using AIPowerPlus;

// Five positional arguments are required; a sixth, TEXT, becomes UserText, and without it UserText
// is "".
if (args.Length < 5) {
    Console.Error.WriteLine("usage: ROLE MODEL PROVIDER TYPE MESSAGE [TEXT]");
    return 1;
}

var config = new AppConfiguration(new AppLang());
// Only a set, non-empty variable overwrites the stored setting, so keys saved earlier stay in use
// when the variable is absent.
foreach (var (variable, key) in new[] {
             ("OPENAI_API_KEY", "openai_api_key"), ("CLAUDE_AI_API_KEY", "claude_ai_api_key"),
             ("GEMINI_API_KEY", "gemini_api_key"), ("API_BASE_URL", "api_base_url")
         }) {
    var value = Environment.GetEnvironmentVariable(variable);
    if (!string.IsNullOrEmpty(value))
        config.SaveConfig(key, value);
}

var (role, model, provider, type, message) = (args[0], args[1], args[2], args[3], args[4]);
// An empty provider means the model is unregistered, so it is added with its name as display name;
// a registered model keeps its stored provider and type.
if (config.FindModelProvider(model) == "")
    config.AddAiModel(model, model, provider, type);

var data = new AppCommunication.DataCommunication {
    AiRole = role,
    AiModel = model,
    InterfaceLanguage = "English",
    TranslationLanguage = "English",
    TtsVoice = provider == "google_gemini" ? "Kore" : "alloy",
    UserMessage = message,
    UserText = args.Length > 5 ? args[5] : "",
    ImageResponseFormat = config.ReadImageGenerationFilePath(model).Format
};

var (aiRole, mainMessage, extraMessage, filePath) = await new AppCommunication(config, data).Run();
Console.WriteLine($"role: {aiRole}");
Console.WriteLine($"main: {mainMessage}");
Console.WriteLine($"extra: {extraMessage}");
Console.WriteLine($"file: {filePath}");
// The exit code is 1 only when the extra message is exactly "error".
return extraMessage == "error" ? 1 : 0;
