// Stand-in for the CefSharp.Wpf package (an embedded Chromium renderer, not served here):
// the browser control keeps its address and the global cookie manager keeps the cookies set
// per URL, but nothing is loaded or rendered.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp
{
    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public sealed class CookieManager
    {
        private readonly Dictionary<string, Dictionary<string, string>> _byUrl = new Dictionary<string, Dictionary<string, string>>();

        public bool SetCookie(string url, Cookie cookie, Action callback)
        {
            if (string.IsNullOrEmpty(url) || cookie == null || string.IsNullOrEmpty(cookie.Name)) return false;
            lock (_byUrl)
            {
                if (!_byUrl.TryGetValue(url, out var jar)) _byUrl[url] = jar = new Dictionary<string, string>();
                jar[cookie.Name] = cookie.Value ?? "";
            }
            callback?.Invoke();
            return true;
        }
    }

    public static class Cef
    {
        private static readonly CookieManager Global = new CookieManager();

        public static CookieManager GetGlobalCookieManager(Action callback)
        {
            callback?.Invoke();
            return Global;
        }
    }
}

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control
    {
        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register("Address", typeof(string), typeof(ChromiumWebBrowser));

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }
    }
}
