// Part of the stand-in for the internet services: the routes, each answering in its service's own
// format from the files in data/. The face route is a plain stand-in (no served package recognises
// faces) and the AI routes are too (none answers like a language model): see the notes below.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Services
{
    static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    static readonly string[] Keys = File.ReadAllLines(Path.Combine(Data, "keys.txt"));      // weather, news, face
    static readonly string[] AiKeys = File.ReadAllLines(Path.Combine(Data, "ai-keys.txt")); // Anthropic, OpenAI, compatible
    static readonly JsonArray Places = Load("places.json");
    static readonly JsonArray Articles = Load("news.json");
    static readonly string[][] EuroRates = File.ReadAllLines(Path.Combine(Data, "rates.txt")).Select(line => line.Split(' ')).ToArray();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static JsonArray Load(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(Data, file))).AsArray();

    public static Response Handle(string host, Request r)
    {
        // Requests to the stand-in's own address are the OpenAI-compatible server.
        bool own = host is "127.0.0.1" or "localhost";
        return (own ? "" : host, r.Path) switch
        {
            ("api.openweathermap.org", "/data/2.5/weather") => Weather(r),
            ("newsapi.org", "/v2/everything") => News(r),
            ("nominatim.openstreetmap.org", "/search") => Search(r),
            ("www.ecb.europa.eu", "/stats/eurofxref/eurofxref-daily.xml") => Rates(),
            ("westeurope.api.cognitive.microsoft.com", "/face/v1.0/detect") => Face(r),
            ("api.anthropic.com" or "", "/v1/messages") => Anthropic(r, own ? AiKeys[2] : AiKeys[0]),
            ("api.openai.com" or "", "/v1/chat/completions") => Chat(r, own ? AiKeys[2] : AiKeys[1]),
            ("api.openai.com" or "", "/v1/responses") => Responses(r, own ? AiKeys[2] : AiKeys[1]),
            _ => new Response(404, "text/html", "<html><body><h1>404 Not Found</h1></body></html>"u8.ToArray())
        };
    }

    static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static Response Json(int status, JsonNode json) => new(status, "application/json", Encoding.UTF8.GetBytes(json.ToJsonString(Plain)));

    static JsonObject O(params (string Name, JsonNode Value)[] members)
    {
        var o = new JsonObject();
        foreach (var (name, value) in members) o[name] = value;
        return o;
    }

    static JsonArray A(IEnumerable<JsonNode> items) => new(items.ToArray());

    static double Num(string text) => double.Parse(text, Inv);

    // Readings are kept in °C in places.json; the service answers in kelvin when no units are asked.
    static Response Weather(Request r)
    {
        if (r.Query.GetValueOrDefault("appid") != Keys[0])
            return Json(401, O(("cod", 401), ("message", "Invalid API key. Please see https://openweathermap.org/faq#error401 for more info.")));
        JsonNode place;
        if (r.Query.TryGetValue("q", out string city))
        {
            place = Places.FirstOrDefault(p => string.Equals((string)p["name"], city.Split(',')[0].Trim(), StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            // The nearest place, with east-west distances shrunk by the latitude.
            double lat = Num(r.Query["lat"]), lon = Num(r.Query["lon"]), shrink = Math.Cos(lat * Math.PI / 180);
            // Coordinates snap to the nearest entry of places.json, however far away it is, and a
            // request with neither q nor lat and lon gives a plain-text 400 with the exception
            // message rather than the service's JSON error.
            place = Places.MinBy(p => Math.Pow((double)p["lat"] - lat, 2) + Math.Pow(((double)p["lon"] - lon) * shrink, 2));
        }
        if (place == null) return Json(404, O(("cod", "404"), ("message", "city not found")));
        JsonNode w = place["weather"];
        // Temperatures always come back in kelvin, since the units parameter is never read; the
        // real service answers in Celsius for units=metric and Fahrenheit for units=imperial.
        double Kelvin(string name) => Math.Round((double)w[name] + 273.15, 2);
        return Json(200, O(
            ("coord", O(("lon", (double)place["lon"]), ("lat", (double)place["lat"]))),
            ("weather", new JsonArray(O(("main", (string)w["sky"])))),
            ("main", O(("temp", Kelvin("temp")), ("temp_min", Kelvin("min")), ("temp_max", Kelvin("max")),
                ("pressure", (int)w["pressure"]), ("humidity", (int)w["humidity"]))),
            ("sys", O(("country", ((string)place["country_code"]).ToUpperInvariant()))),
            ("name", (string)place["name"]), ("cod", 200)));
    }

    // Every word of q must occur in the title, description or content; newest first.
    static Response News(Request r)
    {
        string key = r.Query.GetValueOrDefault("apiKey") ?? r.Header("X-Api-Key");
        if (string.IsNullOrEmpty(key))
            return Json(401, O(("status", "error"), ("code", "apiKeyMissing"),
                ("message", "Your API key is missing. Append this to the URL with the apiKey param, or use the x-api-key HTTP header.")));
        if (key != Keys[1])
            return Json(401, O(("status", "error"), ("code", "apiKeyInvalid"),
                ("message", "Your API key is invalid or incorrect. Check your key, or go to https://newsapi.org to create a free API key.")));
        if (!r.Query.TryGetValue("q", out string q))
            return Json(400, O(("status", "error"), ("code", "parametersMissing"),
                ("message", "Required parameters are missing. Please set any of the following parameters and try again: q, qInTitle, sources, domains.")));
        // The query is a plain list of words that must all occur, case-insensitively; NewsAPI's
        // quoted phrases, AND/OR/NOT operators and +/- prefixes are not parsed, so such a query is
        // matched literally word by word.
        string[] words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string language = r.Query.GetValueOrDefault("language");
        DateTime from = r.Query.TryGetValue("from", out string f)
            ? DateTime.Parse(f, Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) : DateTime.MinValue;
        DateTime Published(JsonNode a) => DateTime.Parse((string)a["publishedAt"], Inv, DateTimeStyles.AdjustToUniversal);
        // The sortBy, to, page and pageSize parameters are ignored, so every match comes back in
        // one answer, newest first, while the real service pages its results and can sort by
        // relevancy or popularity.
        var found = Articles
            .Where(a => language == null || (string)a["language"] == language)
            .Where(a => Published(a) >= from)
            .Where(a => words.All(w => $"{a["title"]} {a["description"]} {a["content"]}".Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(Published)
            .Select(a => { var copy = a.DeepClone().AsObject(); copy.Remove("language"); return (JsonNode)copy; })
            .ToList();
        return Json(200, O(("status", "ok"), ("totalResults", found.Count), ("articles", A(found))));
    }

    // Nominatim's jsonv2: a place matches when each word of q is a word of its display name.
    static Response Search(Request r)
    {
        string[] words = r.Query.GetValueOrDefault("q", "").Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        int limit = Math.Clamp(r.Query.TryGetValue("limit", out string l) ? int.Parse(l) : 10, 1, 40);
        var hits = Places.Select((p, i) => (p, i))
            .Where(x => words.Length > 0 && words.All(w => ((string)x.p["display_name"])
                .Split([' ', ',', '(', ')'], StringSplitOptions.RemoveEmptyEntries).Contains(w, StringComparer.OrdinalIgnoreCase)))
            .Take(limit)
            .Select(x =>
            {
                JsonObject hit = O(("place_id", 1000 + x.i), ("licence", "Data © OpenStreetMap contributors, ODbL 1.0. http://osm.org/copyright"),
                    ("lat", ((double)x.p["lat"]).ToString(Inv)), ("lon", ((double)x.p["lon"]).ToString(Inv)),
                    ("category", "boundary"), ("type", "administrative"), ("name", (string)x.p["name"]),
                    ("display_name", (string)x.p["display_name"]));
                if (r.Query.GetValueOrDefault("addressdetails") == "1")
                    hit["address"] = O(("city", (string)x.p["name"]), ("country_code", (string)x.p["country_code"]));
                return (JsonNode)hit;
            });
        return Json(200, A(hits));
    }

    // The ECB's daily feed, dated the last working day, from the rates in rates.txt.
    static Response Rates()
    {
        // The date is only moved back past weekends; the real feed also skips TARGET holidays and
        // shows the previous day's rates until the new ones are published in the afternoon.
        DateTime day = DateTime.UtcNow.Date;
        while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) day = day.AddDays(-1);
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<gesmes:Envelope xmlns:gesmes=\"http://www.gesmes.org/xml/2002-08-01\" xmlns=\"http://www.ecb.int/vocabulary/2002-08-01/eurofxref\">\n" +
            "\t<gesmes:subject>Reference rates</gesmes:subject>\n\t<gesmes:Sender>\n\t\t<gesmes:name>European Central Bank</gesmes:name>\n\t</gesmes:Sender>\n" +
            $"\t<Cube>\n\t\t<Cube time='{day:yyyy-MM-dd}'>\n");
        foreach (string[] rate in EuroRates)
            xml.Append($"\t\t\t<Cube currency='{rate[0]}' rate='{rate[1]}'/>\n");
        xml.Append("\t\t</Cube>\n\t</Cube>\n</gesmes:Envelope>\n");
        return new Response(200, "text/xml", Encoding.UTF8.GetBytes(xml.ToString()));
    }

    // A plain stand-in for face detection: a PNG or JPEG holds one face in its middle, unless it is
    // smaller than 36x36 pixels (the service's smallest face), and the requested attributes are
    // derived from the SHA-256 of its bytes, so the same image always gets the same answer.
    static Response Face(Request r)
    {
        if (r.Header("Ocp-Apim-Subscription-Key") != Keys[2])
            return Json(401, O(("error", O(("code", "401"), ("message", "Access denied due to invalid subscription key or wrong API endpoint. Make sure to provide a valid key for an active subscription and use a correct regional API endpoint for your resource.")))));
        if (ImageSize(r.Body) is not (int width, int height))
            return Json(400, O(("error", O(("code", "InvalidImage"), ("message", "Decoding error, image format unsupported.")))));
        if (width < 36 || height < 36) return Json(200, new JsonArray());
        byte[] h = SHA256.HashData(r.Body);
        double F(int i) => Math.Round(h[i] / 255.0, 2);
        double emotions = h.Skip(20).Take(8).Sum(b => b + 1.0);
        var attributes = new JsonObject();
        foreach (string name in r.Query.GetValueOrDefault("returnFaceAttributes", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            attributes[name] = name switch
            {
                "age" => 18.0 + h[0] % 60,
                "gender" => h[1] % 2 == 0 ? "male" : "female",
                "smile" => F(2),
                "headPose" => O(("pitch", h[3] % 40 - 20.0), ("roll", h[4] % 40 - 20.0), ("yaw", h[5] % 40 - 20.0)),
                "facialHair" => O(("moustache", F(6)), ("beard", F(7)), ("sideburns", F(8))),
                "glasses" => new[] { "NoGlasses", "ReadingGlasses", "Sunglasses" }[h[9] % 3],
                "emotion" => O(new[] { "anger", "contempt", "disgust", "fear", "happiness", "neutral", "sadness", "surprise" }
                    .Select((e, i) => (e, (JsonNode)Math.Round((h[20 + i] + 1.0) / emotions, 3))).ToArray()),
                "hair" => O(("bald", F(11)), ("invisible", false), ("hairColor", new JsonArray(O(
                    ("color", new[] { "brown", "black", "blond", "red", "gray", "other" }[h[12] % 6]), ("confidence", F(13)))))),
                "makeup" => O(("eyeMakeup", h[14] % 2 == 0), ("lipMakeup", h[15] % 2 == 0)),
                "occlusion" => O(("foreheadOccluded", false), ("eyeOccluded", false), ("mouthOccluded", false)),
                "accessories" => new JsonArray(),
                "blur" => O(("blurLevel", "low"), ("value", F(16) / 4)),
                "exposure" => O(("exposureLevel", "goodExposure"), ("value", 0.25 + F(17) / 2)),
                "noise" => O(("noiseLevel", "low"), ("value", F(18) / 4)),
                _ => throw new ArgumentException("Invalid argument returnFaceAttributes.")
            };
        }
        int side = Math.Min(width, height) / 2;
        JsonObject face = O(("faceRectangle", O(("top", (height - side) / 2), ("left", (width - side) / 2), ("width", side), ("height", side))),
            ("faceAttributes", attributes));
        if (r.Query.GetValueOrDefault("returnFaceId", "true") == "true") face.Insert(0, "faceId", new Guid(h.AsSpan(0, 16)).ToString());
        return Json(200, new JsonArray(face));
    }

    // Width and height from a PNG's header or a JPEG's frame marker; null for anything else.
    static (int, int)? ImageSize(byte[] b)
    {
        if (b.Length >= 24 && b.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            return (b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8 || b[2] != 0xFF) return null;
        for (int i = 2; i + 9 < b.Length && b[i] == 0xFF; i += 2 + (b[i + 2] << 8 | b[i + 3]))
            if (b[i + 1] is >= 0xC0 and <= 0xC3) return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
        return null;
    }

    // The AI routes are a plain stand-in: the answer is the last user message turned into a short
    // C# comment, sent in pieces of one word (one "token" each); a max tokens below 16 cuts it to
    // that many pieces and reports the format's truncation reason.
    static (List<string> Pieces, bool Cut) Answer(string prompt, int? max)
    {
        string line = string.Join(' ', (prompt ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        if (line.Length > 60) line = line[..60].TrimEnd() + "...";
        List<string> pieces = ("// " + line).Split(' ').Select((w, i) => i == 0 ? w : " " + w).ToList();
        bool cut = max < 16;
        return (cut ? pieces.Take(Math.Max(1, max.Value)).ToList() : pieces, cut);
    }

    static string Text(JsonNode content) =>
        content is JsonArray parts ? string.Join("\n", parts.Select(p => (string)p?["text"])) : (string)content;

    static string LastUser(JsonNode messages) => Text(messages?.AsArray().LastOrDefault(m => (string)m?["role"] == "user")?["content"]);

    static int Words(string text) => (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;

    static string Id() => Guid.NewGuid().ToString("N")[..24];

    static Response Sse(IEnumerable<(string Event, JsonNode Data)> events)
    {
        var text = new StringBuilder();
        foreach (var (name, data) in events)
            text.Append(name == null ? "" : $"event: {name}\n").Append($"data: {data?.ToJsonString(Plain) ?? "[DONE]"}\n\n");
        return new Response(200, "text/event-stream", Encoding.UTF8.GetBytes(text.ToString()));
    }

    static bool Stream(JsonNode body) => (bool?)body["stream"] == true;

    static Response BearerError(Request r, string key)
    {
        string given = r.Header("Authorization");
        if (given == "Bearer " + key) return null;
        // Any mismatch, including a missing Authorization header, gets the "Incorrect API key"
        // message, whereas OpenAI answers a missing key with a separate message about no key being
        // provided.
        given = given?.StartsWith("Bearer ") == true ? given[7..] : "";
        return Json(401, O(("error", O(("message", $"Incorrect API key provided: {given}. You can find your API key at https://platform.openai.com/account/api-keys."),
            ("type", "invalid_request_error"), ("param", null), ("code", "invalid_api_key")))));
    }

    // Anthropic Messages API.
    static Response Anthropic(Request r, string key)
    {
        // Only the key is checked; the anthropic-version header, which the real API requires, is
        // neither read nor enforced.
        if (r.Header("x-api-key") != key)
            return Json(401, O(("type", "error"), ("error", O(("type", "authentication_error"), ("message", "invalid x-api-key")))));
        JsonNode body = JsonNode.Parse(r.Text);
        var (pieces, cut) = Answer(LastUser(body["messages"]), (int?)body["max_tokens"]);
        string id = "msg_" + Id(), stop = cut ? "max_tokens" : "end_turn";
        // Token counts here are whitespace-separated words, so the input and output figures will
        // not match the providers' tokenizer counts for the same text.
        int input = Words(Text(body["system"])) + body["messages"].AsArray().Sum(m => Words(Text(m["content"])));
        JsonObject Message(JsonArray content, string reason, int output) => O(("id", id), ("type", "message"), ("role", "assistant"),
            ("model", (string)body["model"]), ("content", content), ("stop_reason", reason), ("stop_sequence", null),
            ("usage", O(("input_tokens", input), ("output_tokens", output))));
        if (!Stream(body)) return Json(200, Message(new JsonArray(O(("type", "text"), ("text", string.Concat(pieces)))), stop, pieces.Count));
        var events = new List<(string, JsonNode)>
        {
            ("message_start", O(("type", "message_start"), ("message", Message(new JsonArray(), null, 1)))),
            ("content_block_start", O(("type", "content_block_start"), ("index", 0), ("content_block", O(("type", "text"), ("text", ""))))),
            ("ping", O(("type", "ping")))
        };
        events.AddRange(pieces.Select(p => ("content_block_delta", (JsonNode)O(("type", "content_block_delta"), ("index", 0),
            ("delta", O(("type", "text_delta"), ("text", p)))))));
        events.Add(("content_block_stop", O(("type", "content_block_stop"), ("index", 0))));
        events.Add(("message_delta", O(("type", "message_delta"), ("delta", O(("stop_reason", stop), ("stop_sequence", null))),
            ("usage", O(("output_tokens", pieces.Count))))));
        events.Add(("message_stop", O(("type", "message_stop"))));
        return Sse(events);
    }

    // OpenAI Chat Completions API.
    static Response Chat(Request r, string key)
    {
        if (BearerError(r, key) is Response error) return error;
        JsonNode body = JsonNode.Parse(r.Text);
        // Parameters such as n, temperature, tools and stream_options are ignored, so there is
        // always one choice with text, and a streamed answer never carries a usage chunk.
        var (pieces, cut) = Answer(LastUser(body["messages"]), (int?)(body["max_completion_tokens"] ?? body["max_tokens"]));
        string id = "chatcmpl-" + Id(), model = (string)body["model"], finish = cut ? "length" : "stop";
        long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int input = body["messages"].AsArray().Sum(m => Words(Text(m["content"])));
        JsonObject Head(string type, string member, JsonNode value, string reason) => O(("id", id), ("object", type), ("created", created),
            ("model", model), ("choices", new JsonArray(O(("index", 0), (member, value), ("finish_reason", reason)))));
        if (!Stream(body))
        {
            JsonObject done = Head("chat.completion", "message", O(("role", "assistant"), ("content", string.Concat(pieces))), finish);
            done["usage"] = O(("prompt_tokens", input), ("completion_tokens", pieces.Count), ("total_tokens", input + pieces.Count));
            return Json(200, done);
        }
        var events = new List<(string, JsonNode)> { (null, Head("chat.completion.chunk", "delta", O(("role", "assistant"), ("content", "")), null)) };
        events.AddRange(pieces.Select(p => ((string)null, (JsonNode)Head("chat.completion.chunk", "delta", O(("content", p)), null))));
        events.Add((null, Head("chat.completion.chunk", "delta", new JsonObject(), finish)));
        events.Add((null, null));
        return Sse(events);
    }

    // OpenAI Responses API.
    static Response Responses(Request r, string key)
    {
        if (BearerError(r, key) is Response error) return error;
        JsonNode body = JsonNode.Parse(r.Text);
        JsonNode input = body["input"];
        var (pieces, cut) = Answer(input is JsonArray ? LastUser(input) : (string)input, (int?)body["max_output_tokens"]);
        string id = "resp_" + Id(), item = "msg_" + Id(), text = string.Concat(pieces), status = cut ? "incomplete" : "completed";
        long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int inputTokens = Words(Text(body["instructions"])) + (input is JsonArray items ? items.Sum(m => Words(Text(m?["content"]))) : Words((string)input));
        JsonObject Part(string t) => O(("type", "output_text"), ("text", t), ("annotations", new JsonArray()));
        JsonObject Item(string s, params JsonNode[] content) => O(("type", "message"), ("id", item), ("status", s), ("role", "assistant"), ("content", new JsonArray(content)));
        JsonObject Whole(string s, params JsonNode[] output) => O(("id", id), ("object", "response"), ("created_at", created), ("status", s),
            ("model", (string)body["model"]), ("output", new JsonArray(output)),
            ("incomplete_details", s == "incomplete" ? O(("reason", "max_output_tokens")) : null),
            ("usage", s == "in_progress" ? null : O(("input_tokens", inputTokens), ("output_tokens", pieces.Count), ("total_tokens", inputTokens + pieces.Count))));
        if (!Stream(body)) return Json(200, Whole(status, Item(status, Part(text))));
        int sequence = 0;
        (string, JsonNode) E(string type, params (string, JsonNode)[] members) =>
            (type, O([("type", type), ("sequence_number", sequence++), .. members]));
        var events = new List<(string, JsonNode)>
        {
            E("response.created", ("response", Whole("in_progress"))),
            E("response.in_progress", ("response", Whole("in_progress"))),
            E("response.output_item.added", ("output_index", 0), ("item", Item("in_progress"))),
            E("response.content_part.added", ("item_id", item), ("output_index", 0), ("content_index", 0), ("part", Part("")))
        };
        events.AddRange(pieces.Select(p => E("response.output_text.delta", ("item_id", item), ("output_index", 0), ("content_index", 0), ("delta", p))));
        events.Add(E("response.output_text.done", ("item_id", item), ("output_index", 0), ("content_index", 0), ("text", text)));
        events.Add(E("response.content_part.done", ("item_id", item), ("output_index", 0), ("content_index", 0), ("part", Part(text))));
        events.Add(E("response.output_item.done", ("output_index", 0), ("item", Item(status, Part(text)))));
        events.Add(E("response." + status, ("response", Whole(status, Item(status, Part(text))))));
        return Sse(events);
    }
}
