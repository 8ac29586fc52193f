// The BelleVia helpers through their own classes, against the stand-ins of stubs/ (run the tests
// with stubs/run, which exports STUBS_DATA and STUBS_SERIAL). One class, so that the tests that
// share Web.Codes and the serial port never run at the same time.
using System.IO.Compression;
using System.IO.Ports;
using BelleVia;
using Newtonsoft.Json.Linq;
using Xunit;

public class BelleViaTests
{
    static readonly string Data = Environment.GetEnvironmentVariable("STUBS_DATA")
        ?? throw new InvalidOperationException("Run the tests through stubs/run.");

    // Web.Codes stays null (the key list is not served), so the tests set the stand-in's keys
    // before Faces reads its key once.
    static BelleViaTests() => Web.Codes ??= File.ReadAllLines(Path.Combine(Data, "keys.txt"));

    [Fact]
    public void Serial_round_trip_both_ways()
    {
        string folder = Environment.GetEnvironmentVariable("STUBS_SERIAL"), before = Directory.GetCurrentDirectory();
        var received = new System.Text.StringBuilder();
        var stale = new System.Text.StringBuilder();
        using var device = new SerialPort(Path.Combine(folder, "Dev3"), 9600) { ReadTimeout = 5000 };
        device.Open();
        // Serial opens "Com3" relative to the current folder.
        Directory.SetCurrentDirectory(folder);
        // A second Connect takes over: the first port is closed and its callback hears nothing.
        try
        {
            Serial.Connect(3, data => { lock (stale) stale.Append(data); });
            Serial.Connect(3, data => { lock (received) received.Append(data); });
        }
        finally { Directory.SetCurrentDirectory(before); }
        try
        {
            Serial.Write("ping\n");
            Assert.Equal("ping", device.ReadLine());
            device.Write("pong\n");
            Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.ToString() == "pong\n"; }, 5000));
            lock (stale) Assert.Equal("", stale.ToString());
        }
        finally { Serial.Disconnect(); }
    }

    [Fact]
    public void Faces_age_gender_and_raw_json()
    {
        string image = Png(64);
        JToken face = JArray.Parse(Faces.Predict(image)).Single()["faceAttributes"];
        Assert.Equal((int)face["age"], Faces.PredictAge(image));
        Assert.Equal(Enum.Parse<Gender>((string)face["gender"]), Faces.PredictGender(image));
        Assert.NotNull(face["emotion"]["happiness"]);
    }

    [Fact]
    public void Faces_fall_back_without_a_face_or_an_image()
    {
        // Smaller than the service's smallest face: an empty answer.
        string tiny = Png(8);
        Assert.Equal(-1, Faces.PredictAge(tiny));
        Assert.Equal(Gender.unknown, Faces.PredictGender(tiny));
        string text = Path.GetTempFileName();
        File.WriteAllText(text, "not an image");
        Assert.Contains("\"InvalidImage\"", Faces.Predict(text));
        // The service's error answer is no face either.
        Assert.Equal(-1, Faces.PredictAge(text));
        Assert.Equal(Gender.unknown, Faces.PredictGender(text));
    }

    [Fact]
    public void News_search_newest_first_and_wrong_key()
    {
        Assert.Equal(["Solarstrom auf dem Balkon wird beliebter", "Neue Solarparks in Brandenburg speisen Strom ins Netz"],
            News.Search("Solar", "2026-11-01").Select(a => a.Title));
        string[] codes = Web.Codes;
        Web.Codes = [codes[0], "wrong", codes[2]];
        try { Assert.StartsWith("Your API key is invalid", Assert.Throws<Exception>(() => News.Search("Solar")).Message); }
        finally { Web.Codes = codes; }
    }

    [Fact]
    public void Reading_a_page_and_a_missing_page()
    {
        Assert.Contains("\"Wien, Österreich\"", Web.ReadWebpage("https://nominatim.openstreetmap.org/search?q=Wien&format=jsonv2"));
        Assert.StartsWith("Nicht gefunden", Web.ReadWebpage("https://www.example.org/missing", out bool error));
        Assert.True(error);
    }

    [Fact]
    public void Place_search_with_limit_and_nothing_found()
    {
        Assert.Contains("Frankfurt am Main, Hessen, Deutschland (de)", Web.DetectLocations("Frankfurt"));
        Assert.Contains("Frankfurt (Oder), Brandenburg, Deutschland (de)", Web.DetectLocations("Frankfurt"));
        Assert.DoesNotContain("Oder", Web.DetectLocations("Frankfurt", 1));
        Assert.Equal("Nichts gefunden", Web.DetectLocations("Atlantis"));
    }

    [Fact]
    public void Euro_to_currency_and_back_and_unknown_currency()
    {
        Assert.Equal(116.9, Web.ConvertEuroToCurrency(100, "USD"), 9);
        Assert.Equal(100, Web.ConvertCurrencyToEuro(116.9, "usd"), 9);
        Assert.Equal(-1, Web.GetExchangeRateForEuro("XYZ"));
        Assert.Equal(1, Web.GetExchangeRateForEuro("eur"));
    }

    [Fact]
    public void Weather_by_city_by_coordinates_and_unknown_city()
    {
        Assert.Equal([276.55, 275.05, 277.95, 1014, 86], Wheather.GetWheatherByCity("Berlin"));
        Assert.Equal(271.95, Wheather.GetWheatherByGeographicCoordinates(48.1, 11.6)[0]);
        Assert.Null(Wheather.GetWheatherByCity("Atlantis"));
    }

    // A grey square as a real PNG file (8-bit greyscale), made here rather than kept as a file.
    static string Png(int size)
    {
        var rows = new byte[size * (size + 1)];
        Array.Fill(rows, (byte)0x80);
        for (int y = 0; y < size; y++) rows[y * (size + 1)] = 0;
        var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, true)) z.Write(rows);
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        void Chunk(string type, byte[] data)
        {
            byte[] typed = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
            uint crc = ~0u;
            foreach (byte b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
            }
            png.Write([.. BigEndian(data.Length), .. typed, .. BigEndian((int)~crc)]);
        }
        static byte[] BigEndian(int n) => [(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n];
        Chunk("IHDR", [.. BigEndian(size), .. BigEndian(size), 8, 0, 0, 0, 0]);
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", []);
        string path = Path.Combine(Path.GetTempPath(), $"bellevia-face-{size}.png");
        File.WriteAllBytes(path, png.ToArray());
        return path;
    }
}
