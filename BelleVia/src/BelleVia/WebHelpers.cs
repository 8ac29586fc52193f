/*
 * Wraps several web services behind blocking static calls: face detection on posted image bytes, a
 * news search copied into NewsArticle objects, forward geocoding rendered as text, the daily euro
 * exchange rate, and current weather. The service keys come from Web.Codes, which Web's static
 * constructor fills once by fetching a remote text and decoding each line, so the first use of any
 * Web member, including Faces' key field, triggers that download. Each request builds its own
 * HttpClient and waits synchronously on the task. Most failures become sentinel results (-1,
 * Gender.unknown, null or a message string); News.Search throws instead.
 */
using Newtonsoft.Json.Linq;

namespace BelleVia
{
    public class Faces
    {
        /// <summary>
        /// Your Azure Face Cognitive Services API Key
        /// </summary>
        static readonly string key1 = Web.Codes[2];

        /// <summary>
        /// Each method appends its own query string to this detection endpoint, so only the
        /// requested face attributes come back.
        /// </summary>
        private const string uriBase = "https://westeurope.api.cognitive.microsoft.com/face/v1.0/detect";

        /// <summary>
        /// Returns the age of the first face in the response that has attributes, or -1 when the
        /// call fails or no face is found; the image comes from GetImage, so a path or an http(s)
        /// URL both work.
        /// </summary>
        public static int PredictAge(string imageFilePath)
        {
            using (System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Ocp-Apim-Subscription-Key", key1);

                // Request parameters.
                string paramString = "returnFaceAttributes=age";
                // Assemble the URI for the REST API Call.
                string uri = uriBase + "?" + paramString;

                // Request body. Posts the image from a local file or URL.
                byte[] _byteData = GetImage(imageFilePath);

                using (System.Net.Http.ByteArrayContent content = new System.Net.Http.ByteArrayContent(_byteData))
                {
                    // This example uses content type "application/octet-stream".
                    content.Headers.ContentType =
                        new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

                    // Make the REST API call.
                    var response = httpClient.PostAsync(uri, content);
                    // Wait blocks the caller until the POST finishes; a transport failure surfaces
                    // here as an AggregateException rather than a sentinel value.
                    response.Wait();
                    // An error status (wrong key, no image) comes with a JSON object instead of the
                    // array, and counts as no face found.
                    if (!response.Result.IsSuccessStatusCode) return -1;

                    // Get the JSON response.
                    var contentString = response.Result.Content.ReadAsStringAsync();
                    contentString.Wait();

                    // On success the body is a JSON array with one object per detected face; an
                    // empty array leaves age at -1.
                    dynamic results = Newtonsoft.Json.Linq.JArray.Parse(contentString.Result);
                    int age = -1;
                    foreach (var item in results)
                    {
                        // Only the first face carrying faceAttributes counts; later faces are
                        // ignored because of the break.
                        if (item.faceAttributes != null)
                        {
                            // A missing age attribute falls back to -1 through the null-coalescing
                            // operator on the dynamic value.
                            age = item.faceAttributes.age ?? -1;
                            break;
                        }
                    }

                    return age;
                }
            }
        }

        /// <summary>
        /// Same request flow as PredictAge, but only the gender attribute is requested and mapped
        /// onto the Gender enum.
        /// </summary>
        public static Gender PredictGender(string imageFilePath)
        {
            using (System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Ocp-Apim-Subscription-Key", key1);

                // Request parameters.
                string paramString = "returnFaceAttributes=gender";
                // Assemble the URI for the REST API Call.
                string uri = uriBase + "?" + paramString;

                // Request body. Posts the image from a local file or URL.
                byte[] _byteData = GetImage(imageFilePath);

                using (System.Net.Http.ByteArrayContent content = new System.Net.Http.ByteArrayContent(_byteData))
                {
                    // This example uses content type "application/octet-stream".
                    content.Headers.ContentType =
                        new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

                    // Make the REST API call.
                    var response = httpClient.PostAsync(uri, content);
                    response.Wait();
                    if (!response.Result.IsSuccessStatusCode) return Gender.unknown;

                    // Get the JSON response.
                    var contentString = response.Result.Content.ReadAsStringAsync();
                    contentString.Wait();

                    dynamic results = Newtonsoft.Json.Linq.JArray.Parse(contentString.Result);
                    Gender gender = Gender.unknown;
                    foreach (var item in results)
                    {
                        if (item.faceAttributes != null)
                        {
                            string g = item.faceAttributes.gender;
                            if (g != null)
                            {
                                // TryParse is case-sensitive here, so the service text must match
                                // a Gender member name exactly; when parsing fails, TryParse still
                                // overwrites gender with default(Gender).
                                _ = System.Enum.TryParse(g, out gender);
                            }
                            break;
                        }
                    }

                    return gender;
                }
            }
        }

        /// <summary>
        /// Requests every listed attribute plus the face id and returns the raw response text
        /// unparsed, so a caller gets the error JSON as well when the status is not a success.
        /// </summary>
        public static string Predict(string imageFilePath)
        {
            using (System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Ocp-Apim-Subscription-Key", key1);

                // Request parameters.
                string paramString = "returnFaceId=true&returnFaceLandmarks=false&returnFaceAttributes=age,gender,headPose,smile,facialHair,glasses,emotion,hair,makeup,occlusion,accessories,blur,exposure,noise";
                // Assemble the URI for the REST API Call.
                string uri = uriBase + "?" + paramString;

                // Request body. Posts the image from a local file or URL.
                byte[] _byteData = GetImage(imageFilePath);

                using (System.Net.Http.ByteArrayContent content = new System.Net.Http.ByteArrayContent(_byteData))
                {
                    // This example uses content type "application/octet-stream".
                    content.Headers.ContentType =
                        new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

                    // Make the REST API call.
                    var response = httpClient.PostAsync(uri, content);
                    response.Wait();

                    // Get the JSON response.
                    var contentString = response.Result.Content.ReadAsStringAsync();
                    contentString.Wait();

                    return contentString.Result;
                }
            }
        }

        private static byte[] GetImage(string imageFilePath)
        {
            if (imageFilePath.ToLower().StartsWith("http://") ||
                imageFilePath.ToLower().StartsWith("https://"))
            {
                return GetImageAsByteArrayByHttp(imageFilePath);
            }
            else
            {
                return GetImageAsByteArray(imageFilePath);
            }
        }

        private static byte[] GetImageAsByteArray(string imageFilePath)
        {
            using (System.IO.FileStream fileStream =
                new System.IO.FileStream(imageFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                using (System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(fileStream))
                {
                    // Reads the whole file in one call; the length is cast to int, so the file
                    // must stay under 2 GB.
                    return binaryReader.ReadBytes((int)fileStream.Length);
                }
            }
        }

        private static byte[] GetImageAsByteArrayByHttp(string url)
        {
            using (System.IO.Stream fileStream = System.Net.HttpWebRequest.Create(url).GetResponse().GetResponseStream())
            {
                using (System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(fileStream))
                {
                    // ReadBytes stops at the end of the stream, so a 200 KB image returns 200 KB;
                    // 50,000,000 is only the upper bound on what is read.
                    return binaryReader.ReadBytes(50000000);
                }
            }
        }
    }


    public class NewsArticle
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public string UrlToImage { get; set; }
        public System.DateTime? PublishedAt { get; set; }

        public override string ToString()
        {
            // A null PublishedAt turns into an empty string, so such an article starts with " -
            // Author: Title".
            return
                PublishedAt?.ToShortDateString() + " - " + Author + ": " + Title + "\n\n" +
                Description + "\n\n" + Url + "\n\n";
        }
    }

    public class News
    {
        /// <summary>
        /// fromDate goes through DateTime.Parse with the current culture; without it, From is the
        /// current moment.
        /// </summary>
        public static NewsArticle[] Search(string search, string fromDate = null)
        {
            System.DateTime date = System.DateTime.Now;
            if (fromDate != null)
            {
                date = System.DateTime.Parse(fromDate);
            }
            // A null key becomes an empty string, so the client is still constructed and the
            // service reports the failure through Status.
            NewsAPI.NewsApiClient newsApiClient = new NewsAPI.NewsApiClient(Web.Codes[1] ?? "");
            NewsAPI.Models.ArticlesResult articlesResponse = newsApiClient.GetEverything(new NewsAPI.Models.EverythingRequest
            {
                Language = NewsAPI.Constants.Languages.DE,
                SortBy = NewsAPI.Constants.SortBys.PublishedAt,
                From = date,
                Q = search
            });
            // An Error status is logged to the console and then thrown with the same message.
            if (articlesResponse.Status == NewsAPI.Constants.Statuses.Error)
            {
                System.Console.WriteLine(articlesResponse.Error.Message);
                throw new System.Exception(articlesResponse.Error.Message);
            }
            else if (articlesResponse.Status == NewsAPI.Constants.Statuses.Ok)
            {
                // The returned array has exactly one NewsArticle per result, in the service's
                // PublishedAt order; zero results give an empty array, not null.
                NewsArticle[] articles = new NewsArticle[articlesResponse.Articles.Count];

                for (int i = 0; i < articlesResponse.Articles.Count; i++)
                {
                    NewsAPI.Models.Article a = articlesResponse.Articles[i];
                    NewsArticle n = new NewsArticle()
                    {
                        Author = a.Author,
                        Title = a.Title,
                        Description = a.Description,
                        PublishedAt = a.PublishedAt,
                        Url = a.Url,
                        UrlToImage = a.UrlToImage
                    };
                    articles[i] = n;
                }

                return articles;
            }
            else
            {
                // Only a status that is neither Ok nor Error yields null.
                return null;
            }
        }
    }


    public class Web
    {
        /// <summary>
        /// Filled by the static constructor with one entry per line of the fetched text; by usage,
        /// index 0 is the weather key, 1 the news key and 2 the face key. It stays null when the
        /// fetch reports an error.
        /// </summary>
        public static string[] Codes { get; set; } = null;

        /// <summary>
        /// Read by Decode in groups of eight '0'/'1' characters, each group giving one ASCII byte,
        /// and the result is used as the address to fetch.
        /// </summary>
        private static readonly string _binaryAddress =

        "011010000111010001110100011100000011101000101111001011110111011101110111011101110010111001101101011000010110111001100001001011010110001001110101011000110110100000101110011001000110010100101111010011110110111001101100011010010110111001100101011011010110000101110100011001010111001001101001011000010110110000101111010000110101001101101000011000010111001001110000010111110110011001110101011001010111001001011111010011100110010101110111011000110110111101101101011001010111001000101111001100100011000000110010001100010101111101001001010001000101001100101110011101000111100001110100";

        /// <summary>
        /// Runs once, before the first access to any static member of Web, and fills Codes from the
        /// downloaded text.
        /// </summary>
        static Web()
        {
            System.Func<string, string> Decode = (text) =>
            {
                System.Collections.Generic.List<byte> byteCodes = new System.Collections.Generic.List<byte>();

                // Only complete 8-character groups are converted; a 20-character input yields
                // bytes from positions 0 and 8 and drops the last 4 characters. For example,
                // "0100000101000010" becomes bytes 65 and 66, i.e. "AB".
                for (int i = 0; i < text.Length - 7; i += 8)
                {
                    string word = text.Substring(i, 8);
                    byteCodes.Add(System.Convert.ToByte(word, 2));
                }

                return System.Text.Encoding.ASCII.GetString(byteCodes.ToArray());
            };

            // ReadWebpage reports 404 and connection problems through the error flag instead of
            // throwing.
            string result = ReadWebpage(Decode(_binaryAddress), out bool error);

            if (error)
            {
                // Returning early leaves Codes null.
                return;
            }

            // Every line, including an empty trailing one, gets a slot in Codes; an empty line
            // decodes to an empty code.
            var lines = result.Split('\n');

            Codes = new string[lines.Length];

            for (int i = 0; i < lines.Length; i++)
            {
                string line = Decode(lines[i]);
                string code = "";
                // Keeps only the characters at even positions of the decoded line; "aXbY" becomes
                // "ab".
                for (int j = 0; j < line.Length; j += 2)
                {
                    code += line[j];
                }
                Codes[i] = code;
            }
        }

        /// <summary>
        /// Convenience overload that discards the error flag, so callers can't tell a page from an
        /// error message.
        /// </summary>
        public static string ReadWebpage(string address)
        {
            return ReadWebpage(address, out bool error);
        }

        /// <summary>
        /// Returns the page body, or on failure a readable message with error set to true; other
        /// HTTP errors are rethrown after error is set.
        /// </summary>
        public static string ReadWebpage(string address, out bool error)
        {
            error = false;
            try
            {
                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    var task = client.GetStringAsync(address);
                    task.Wait();
                    return task.Result;
                }
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                error = true;
                // Only a 404 becomes a message; any other HttpRequestException propagates to the
                // caller.
                if (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return string.Format("Nicht gefunden: {0}", ex.StatusCode);
                }
                else
                {
                    throw;
                }
            }
            catch (System.Exception ex)
            {
                error = true;
                // task.Wait wraps failures in an AggregateException, so the HttpRequestException
                // usually arrives here as the inner exception rather than in the first catch.
                if (ex.InnerException is System.Net.Http.HttpRequestException)
                {
                    System.Net.Http.HttpRequestException innerEx = ex.InnerException as System.Net.Http.HttpRequestException;

                    if (innerEx.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        return string.Format("Nicht gefunden: {0}", innerEx.StatusCode);
                    }
                }

                // Every other failure, including a non-404 status wrapped by Wait, becomes the
                // connection message with the exception text appended.
                return "Überprüfe deine Internetverbindung oder es kann gerade keine Verbindung zum Server hergestellt werden.\n" + ex.Message;
            }
        }

        /// <summary>
        /// Geocodes free text and returns one three-line block per match, or a message when nothing
        /// matches or the request fails.
        /// </summary>
        public static string DetectLocations(string location, int limitResults = 10, bool dedupeResults = true)
        {
            try
            {
                Nominatim.API.Geocoders.ForwardGeocoder geocoder = new Nominatim.API.Geocoders.ForwardGeocoder();
                var task = geocoder.Geocode(new Nominatim.API.Models.ForwardGeocodeRequest
                {
                    LimitResults = limitResults,
                    queryString = location,
                    BreakdownAddressElements = true,
                    ShowExtraTags = true,
                    ShowAlternativeNames = true,
                    ShowGeoJSON = true,
                    DedupeResults = dedupeResults
                });

                task.Wait();

                // With matches, result starts as null, and concatenating onto null acts like an
                // empty string, so the output begins with the first block.
                string result = task.Result.Length == 0 ? "Nichts gefunden" : null;
                foreach (Nominatim.API.Models.GeocodeResponse geocodeResponse in task.Result)
                {
                    result += string.Format("Längengrad:   {0}\nBreitengrad:  {1}\nAdresse:      {2} ({3})\n",
                    geocodeResponse.Longitude, geocodeResponse.Latitude, geocodeResponse.DisplayName,
                    geocodeResponse.Address.CountryCode);
                }
                // Exceptions from the geocoder, including the AggregateException from Wait, are
                // caught below and turned into a message.
                return result;

            }
            catch (System.Exception ex)
            {
                return "Überprüfe deine Internetverbindung oder es kann gerade keine Verbindung zu nominatim.openstreetmap.org hergestellt werden.\n" + ex.Message;
            }
        }

        /// <summary>
        /// Converts a given amount of Euro to the given currency.
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="toCurrency">Default is "USD".</param>
        /// <returns></returns>
        public static double ConvertEuroToCurrency(double amount, string toCurrency = "USD")
        {
            double exchangeRate = GetExchangeRateForEuro(toCurrency);
            // The rate is units of the target currency per euro; 100 EUR at a rate of 1.1 gives
            // 110.
            return amount * exchangeRate;
        }

        /// <summary>
        /// Converts a given amount of the given currency to Euro.
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="fromCurrency">Default is "USD".</param>
        /// <returns></returns>
        public static double ConvertCurrencyToEuro(double amount, string fromCurrency = "USD")
        {
            double exchangeRate = GetExchangeRateForEuro(fromCurrency);
            // Divides by the same rate; 110 USD at 1.1 gives 100 EUR.
            return amount * (1 / exchangeRate);
        }

        /// <summary>
        /// Reads the daily reference file and returns the rate for the currency, 1.0 for "EUR" in
        /// any case, or -1 when no entry matches.
        /// </summary>
        public static double GetExchangeRateForEuro(string toCurrency = "USD")
        {
            if (toCurrency.ToUpper() == "EUR")
            {
                return 1.0;
            }

            using System.Xml.XmlTextReader reader =
                new System.Xml.XmlTextReader("http://www.ecb.europa.eu/stats/eurofxref/eurofxref-daily.xml");
            // With no resolver set, external DTDs or entities referenced by the document are not
            // fetched.
            reader.XmlResolver = null;

            while (reader.Read())
            {
                // Several Cube elements have no currency attribute and only wrap the rate entries,
                // hence the null check below.
                if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name.Equals("Cube"))
                {
                    string currency = reader.GetAttribute("currency");
                    if (currency != null &&
                        currency.ToLower() == toCurrency.ToLower())
                    {
                        // The file writes rates with a '.' decimal point, so the invariant culture
                        // keeps parsing correct under a German culture.
                        return double.Parse(reader.GetAttribute("rate"),
                        System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }

            // -1 marks an unknown currency code.
            return -1;
        }
    }

    public class Wheather
    {
        public static double[] GetWheatherByGeographicCoordinates(double latitude, double longitude)
        {
            string key = Web.Codes[0];
            // The invariant culture writes 48.2 rather than "48,2", keeping the query parameters
            // valid under cultures that use a decimal comma.
            string json = Web.ReadWebpage("https://api.openweathermap.org/data/2.5/weather?" +
                "lat=" + latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "&lon=" + longitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + "&appid=" +
                key, out bool error);

            // On error the message is printed and null returned; ReadWheater is never called on a
            // message string.
            if (error)
            {
                System.Console.WriteLine(json);
                return null;
            }

            return ReadWheater(json);
        }

        public static double[] GetWheatherByCity(string city)
        {
            string key = Web.Codes[0];
            // The city name is escaped, so spaces, ampersands or hashes in it stay part of the name.
            string json = Web.ReadWebpage("https://api.openweathermap.org/data/2.5/weather?q=" +
                System.Uri.EscapeDataString(city) + "&appid=" + key,
                out bool error);

            // Same error handling as the coordinate lookup.
            if (error)
            {
                System.Console.WriteLine(json);
                return null;
            }

            return ReadWheater(json);
        }

        private static double[] ReadWheater(string json)
        {
            // Reads the "main" object of the response; a body without it, or missing one of the
            // five fields, throws here or on the lines below.
            var main = ((Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(json))["main"];
            double temp = main["temp"].Value<double>();
            double pressure = main["pressure"].Value<double>();
            double humidity = main["humidity"].Value<double>();
            double tempMin = main["temp_min"].Value<double>();
            double tempMax = main["temp_max"].Value<double>();

            // The order differs from the reading order: index 0 temp, 1 min, 2 max, 3 pressure, 4
            // humidity.
            return new double[] { temp, tempMin, tempMax, pressure, humidity };
        }
    }
}
