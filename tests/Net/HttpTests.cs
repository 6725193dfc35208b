/*
 * Tests WebClientEx cookies, form posts and timeout, and MyProxy redirection and failure counting.
 * Each test runs against a LokalerHttpServer whose handler echoes what the test checks.
 */
using System;
using System.Net;
using System.Threading;
using NORDEREN.Net;
using Xunit;

namespace Tests.Net
{
    public class HttpTests
    {
        [Fact]
        public void WebClientEx_behaelt_Cookies_und_UploadValues_sendet_Paare()
        {
            using (var server = new LokalerHttpServer(ctx => {
                // /login sets the cookie; every other path echoes the Cookie header and the body,
                // joined by "|".
                if (ctx.Request.Url.AbsolutePath == "/login") { ctx.Response.AppendHeader("Set-Cookie", "sid=42; path=/"); return "ok"; }
                return ctx.Request.Headers["Cookie"] + "|" + LokalerHttpServer.Body(ctx.Request);
            }))
            using (var wc = new WebClientEx { UseCookies = true }) {
                wc.DownloadString(server.Url + "login");
                byte[] antwort = wc.UploadValues(server.Url + "daten", "name", "Müller & Söhne", "plz", "12345");
                // The values are form-encoded as UTF-8 with lowercase hex, a space as "+" and "&"
                // as %26.
                Assert.Equal("sid=42|name=M%c3%bcller+%26+S%c3%b6hne&plz=12345", System.Text.Encoding.UTF8.GetString(antwort));
                // An odd number of name/value arguments is rejected.
                Assert.Throws<ArgumentException>(() => wc.UploadValues(server.Url, "name"));
            }
        }

        [Fact]
        public void WebClientEx_bricht_nach_TimeOut_ab()
        {
            // The handler sleeps 2000 ms, well beyond the 300 ms TimeOut.
            using (var server = new LokalerHttpServer(ctx => { Thread.Sleep(2000); return "zu spät"; }))
            using (var wc = new WebClientEx { UseTimeOut = true, TimeOut = 300 }) {
                var e = Assert.Throws<WebException>(() => wc.DownloadString(server.Url));
                Assert.Equal(WebExceptionStatus.Timeout, e.Status);
            }
        }

        [Fact]
        public void MyProxy_leitet_Anfragen_um_und_zaehlt_Fehlschlaege()
        {
            using (var server = new LokalerHttpServer(ctx => "über Proxy: " + ctx.Request.RawUrl)) {
                var proxy = new MyProxy("127.0.0.1", server.Port);
                using (var wc = new WebClient { Proxy = proxy })
                    Assert.Equal("über Proxy: http://dienst.example/pfad", wc.DownloadString("http://dienst.example/pfad"));
                Assert.Equal("127.0.0.1:" + server.Port, proxy.ToString());
                // Erfolge vorher schieben den dritten Fehlschlag nicht hinaus
                proxy.Succeed();
                proxy.Succeed();
                Assert.False(proxy.Fail());
                Assert.False(proxy.Fail());
                proxy.Succeed();
                Assert.False(proxy.Fail());
                // Traced: two successes, failures one and two return false, a success, failure
                // three returns false, and failure four returns true.
                Assert.True(proxy.Fail());
            }
        }
    }
}
