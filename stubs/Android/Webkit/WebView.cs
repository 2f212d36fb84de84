// Stand-in for Mono.Android (the Android device's framework): Android.Webkit.
// A WebView keeps the address and, for file:///android_asset/ pages, the page's text, for the device to show.
using System.IO;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Views;

namespace Android.Webkit
{
    public class WebView : View
    {
        private const string AssetPrefix = "file:///android_asset/";

        public WebView(Context context) : base(context) { }

        public string Url { get; private set; }
        /// <summary>The page's text without its markup.</summary>
        public string Text { get; private set; } = "";

        public void LoadUrl(string url)
        {
            Url = url;
            if (!url.StartsWith(AssetPrefix)) return;
            try
            {
                using StreamReader reader = new StreamReader(Context.Assets.Open(url.Substring(AssetPrefix.Length)));
                string html = Regex.Replace(reader.ReadToEnd(), "(?s)<(script|style).*?</\\1>|<[^>]*>", " ");
                Text = Regex.Replace(System.Net.WebUtility.HtmlDecode(html), "\\s+", " ").Trim();
            }
            catch (FileNotFoundException) { Text = "Webpage not available: " + url; }
        }
    }
}
