// A stand-in for the HTTP APIs of OpenAI, Claude and Gemini, for tests and tries on a machine that
// cannot reach them. It serves only the endpoints that AppCommunication calls, in the shapes that
// its parsers read, and computes every answer from the request. It generates no real language,
// speech or pictures: a chat reply hands back the user's own text, speech is a tone whose length
// follows the text, and an image is a plain square whose colour is taken from the prompt.
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AIPowerPlus.Stubs;

public static class ProviderStub {
    private const int SampleRate = 24000;
    private const int SamplesPerCharacter = SampleRate / 20;
    private const int ImageSize = 16;

    public static async Task Main(string[] args) {
        var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5005/";
        using var listener = Start(url);
        Console.WriteLine($"Provider stand-in listening on {url}");
        await Task.Delay(Timeout.Infinite);
    }

    /// <summary>
    /// Serves on the URL, such as "http://127.0.0.1:5005/", until the returned listener is closed
    /// </summary>
    public static HttpListener Start(string url) {
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () => {
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening) {
                    break;
                }

                _ = Task.Run(() => Serve(context));
            }
        });
        return listener;
    }

    private static async Task Serve(HttpListenerContext context) {
        using var reader = new StreamReader(context.Request.InputStream);
        var body = JsonNode.Parse(await reader.ReadToEndAsync()) ?? new JsonObject();
        var (status, contentType, content) = Answer(context.Request.Url!.AbsolutePath, body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        await context.Response.OutputStream.WriteAsync(content);
        context.Response.Close();
    }

    private static (int Status, string ContentType, byte[] Content) Answer(string path, JsonNode body) {
        switch (path) {
            case "/v1/chat/completions": {
                var prompt = UserContent(body["messages"]);
                if (OutOfRange(body["temperature"], 2))
                    return Error("temperature must be between 0 and 2");
                return prompt == "" ? Error("messages must not be empty") : Json(new JsonObject {
                    ["choices"] = new JsonArray(new JsonObject {
                        ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = ChatReply(prompt) }
                    })
                });
            }
            case "/v1/messages": {
                var prompt = UserContent(body["messages"]);
                if (OutOfRange(body["temperature"], 1))
                    return Error("temperature must be between 0 and 1");
                return prompt == "" ? Error("messages must not be empty") : Json(new JsonObject {
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = ChatReply(prompt) })
                });
            }
            case "/v1/audio/speech": {
                var input = Text(body["input"]);
                return input == "" ? Error("input must not be empty") : (200, "audio/wav", Wav(Pcm(input)));
            }
            case "/v1/images/generations": {
                var prompt = Text(body["prompt"]);
                return prompt == "" ? Error("prompt must not be empty") : Json(new JsonObject {
                    ["data"] = new JsonArray(new JsonObject { ["b64_json"] = Convert.ToBase64String(Png(prompt)) })
                });
            }
        }

        if (path.StartsWith("/v1beta/models/") && path.EndsWith(":predict")) {
            var prompt = Text(body["instances"]?[0]?["prompt"]);
            return prompt == "" ? Error("prompt must not be empty") : Json(new JsonObject {
                ["predictions"] = new JsonArray(new JsonObject {
                    ["mimeType"] = "image/png", ["bytesBase64Encoded"] = Convert.ToBase64String(Png(prompt))
                })
            });
        }

        if (path.StartsWith("/v1beta/models/") && path.EndsWith(":generateContent")) {
            var text = Text(body["contents"]?[0]?["parts"]?[0]?["text"]);
            if (text == "")
                return Error("contents must not be empty");
            if (OutOfRange(body["generationConfig"]?["temperature"], 2))
                return Error("temperature must be between 0 and 2");

            var parts = Text(body["generationConfig"]?["responseModalities"]?[0]) switch {
                "AUDIO" => new JsonArray(InlineData("audio/L16;codec=pcm;rate=24000", Pcm(text))),
                "IMAGE" => new JsonArray(new JsonObject { ["text"] = "Here is the image." },
                    InlineData("image/png", Png(text))),
                _ => new JsonArray(new JsonObject { ["text"] = ChatReply(text) })
            };
            return Json(new JsonObject {
                ["candidates"] = new JsonArray(new JsonObject {
                    ["content"] = new JsonObject { ["role"] = "model", ["parts"] = parts }
                })
            });
        }

        return Error($"No endpoint {path}", 404);
    }

    private static string Text(JsonNode? node) {
        return node?.GetValue<string>() ?? "";
    }

    // The providers refuse a temperature outside their range; an absent one takes their default.
    private static bool OutOfRange(JsonNode? temperature, double max) {
        var value = temperature?.GetValue<double>() ?? 0;
        return value < 0 || value > max;
    }

    // The content of the last user message
    private static string UserContent(JsonNode? messages) {
        var user = messages?.AsArray().LastOrDefault(m => Text(m?["role"]) == "user");
        return Text(user?["content"]);
    }

    // Answers in the prompt's own tags: USER_TEXT (else the current message) as the output, and
    // the current message as the addition.
    private static string ChatReply(string prompt) {
        var id = Regex.Match(prompt, "<output_([A-Za-z0-9]+)>").Groups[1].Value;

        // The prompt names each tag before it holds its text, so the last pair holds the text.
        string Tagged(string tag) {
            var match = Regex.Match(prompt, $"<{tag}_{id}>(.*?)</{tag}_{id}>",
                RegexOptions.Singleline | RegexOptions.RightToLeft);
            return match.Success ? match.Groups[1].Value : "";
        }

        var message = Tagged("current_message");
        var text = Tagged("user_text");
        return $"<output_{id}>{(text == "" ? message : text)}</output_{id}><addition_{id}>{message}</addition_{id}>";
    }

    // 16-bit signed little-endian mono PCM at 24,000 Hz: a 440 Hz tone, 50 ms for each character
    private static byte[] Pcm(string text) {
        var pcm = new byte[text.Length * SamplesPerCharacter * 2];
        for (var i = 0; i < pcm.Length / 2; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2),
                (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / SampleRate)));
        return pcm;
    }

    private static byte[] Wav(byte[] pcm) {
        var wav = new byte[44 + pcm.Length];
        var span = wav.AsSpan();
        "RIFF"u8.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + pcm.Length);
        "WAVEfmt "u8.CopyTo(span[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], pcm.Length);
        pcm.CopyTo(span[44..]);
        return wav;
    }

    // A square PNG in one colour, taken from a hash of the prompt
    private static byte[] Png(string prompt) {
        var colour = SHA256.HashData(Encoding.UTF8.GetBytes(prompt)).AsSpan(0, 3);
        const int rowLength = 1 + ImageSize * 3;
        var rows = new byte[ImageSize * rowLength];
        for (var y = 0; y < ImageSize; y++)
            for (var x = 0; x < ImageSize; x++)
                colour.CopyTo(rows.AsSpan(y * rowLength + 1 + x * 3));

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal))
            zlib.Write(rows);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, ImageSize);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), ImageSize);
        header[8] = 8; // bits per channel
        header[9] = 2; // truecolour

        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data) {
        var chunk = new byte[12 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
        data.CopyTo(chunk, 8);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length),
            Crc32.HashToUInt32(chunk.AsSpan(4, 4 + data.Length)));
        png.Write(chunk);
    }

    private static JsonObject InlineData(string mimeType, byte[] data) {
        return new JsonObject {
            ["inlineData"] = new JsonObject { ["mimeType"] = mimeType, ["data"] = Convert.ToBase64String(data) }
        };
    }

    private static (int, string, byte[]) Json(JsonNode node) {
        return (200, "application/json", Encoding.UTF8.GetBytes(node.ToJsonString()));
    }

    // The error shape that the providers answer with
    private static (int, string, byte[]) Error(string message, int status = 400) {
        var (_, contentType, content) = Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message } });
        return (status, contentType, content);
    }
}
