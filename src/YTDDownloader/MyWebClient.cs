/*
 * Supplies a WebClient subclass that adds no members of its own, and a Truncate extension that
 * cuts a string to at most maxLength characters.
 */
using System.Net;

namespace YTDDownloader
{
#pragma warning disable SYSLIB0014 // the yt-dlp updater is written against WebClient
    public class MyWebClient : WebClient
    {
    }
#pragma warning restore SYSLIB0014

    public static class StringExtensions
    {
        public static string Truncate(this string value, int maxLength)
        {
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
