// Part of the replacement of the NewsAPI client package: the models News.Search reads and fills.
using System;
using System.Collections.Generic;

namespace NewsAPI.Models
{
    public class EverythingRequest
    {
        public string Q { get; set; }
        public DateTime? From { get; set; }
        public Constants.Languages? Language { get; set; }
        public Constants.SortBys? SortBy { get; set; }
    }

    public class ArticlesResult
    {
        public Constants.Statuses Status { get; set; }
        public Error Error { get; set; }
        public List<Article> Articles { get; set; } = new List<Article>();
    }

    public class Article
    {
        public string Author { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public string UrlToImage { get; set; }
        public DateTime? PublishedAt { get; set; }
    }

    public class Error
    {
        public string Message { get; set; }
    }
}

namespace NewsAPI.Constants
{
    // Names as the service spells them, case aside ("de", "publishedAt", "ok", "error").
    public enum Languages { DE }

    public enum SortBys { PublishedAt }

    public enum Statuses { Ok, Error }
}
