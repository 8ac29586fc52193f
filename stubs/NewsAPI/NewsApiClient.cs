// Replacement of the NewsAPI client package (NuGet does not serve it), written from its one caller,
// BelleVia's News.Search: only the members it uses. It asks the real endpoint
// https://newsapi.org/v2/everything over HTTPS and maps the service's JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace NewsAPI
{
    public class NewsApiClient
    {
        private const string BaseUrl = "https://newsapi.org/v2/";
        private readonly string _apiKey;

        public NewsApiClient(string apiKey)
        {
            _apiKey = apiKey;
        }

        public Models.ArticlesResult GetEverything(Models.EverythingRequest request)
        {
            var query = new List<string>();
            if (!string.IsNullOrEmpty(request.Q)) query.Add("q=" + Uri.EscapeDataString(request.Q));
            if (request.From.HasValue) query.Add("from=" + request.From.Value.ToString("s", CultureInfo.InvariantCulture));
            if (request.Language.HasValue) query.Add("language=" + request.Language.Value.ToString().ToLowerInvariant());
            if (request.SortBy.HasValue)
            {
                string sort = request.SortBy.Value.ToString();
                query.Add("sortBy=" + char.ToLowerInvariant(sort[0]) + sort.Substring(1));
            }
            query.Add("apiKey=" + Uri.EscapeDataString(_apiKey ?? ""));

            using var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("News-API-csharp/0.1");
            // The service answers errors with a JSON body too, so the status code is not checked.
            using HttpResponseMessage response = client.GetAsync(BaseUrl + "everything?" + string.Join("&", query)).GetAwaiter().GetResult();
            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return Map(JObject.Parse(body));
        }

        private static Models.ArticlesResult Map(JObject json)
        {
            var result = new Models.ArticlesResult();
            if ((string)json["status"] == "ok")
            {
                result.Status = Constants.Statuses.Ok;
                foreach (JToken a in json["articles"] ?? new JArray())
                {
                    // Only these six article fields are copied in this stub, while the real
                    // NewsAPI client also fills each article's source and content, and the
                    // result's total count.
                    result.Articles.Add(new Models.Article
                    {
                        Author = (string)a["author"],
                        Title = (string)a["title"],
                        Description = (string)a["description"],
                        Url = (string)a["url"],
                        UrlToImage = (string)a["urlToImage"],
                        PublishedAt = (DateTime?)a["publishedAt"]
                    });
                }
            }
            else
            {
                result.Status = Constants.Statuses.Error;
                // This stub keeps only the service's message in the error, while the real client's
                // Error also carries the error code.
                result.Error = new Models.Error { Message = (string)json["message"] };
            }
            return result;
        }
    }
}
