/*
 * Extends WebClient with an optional request timeout and a cookie store kept for the client's
 * lifetime, plus an UploadValues overload that takes flat key/value pairs.
 */
namespace NORDEREN.Net {
    using System;
    using System.Net;
    public class WebClientEx : WebClient {
        public int TimeOut { get; set; }
        public bool UseTimeOut { get; set; }
        public bool UseCookies { get; set; }
        readonly System.Net.CookieContainer m_container = new System.Net.CookieContainer();
        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest wr = base.GetWebRequest(address);
            // Timeout is in milliseconds and applies only when UseTimeOut is set; otherwise the
            // request's default stays.
            if(UseTimeOut) wr.Timeout = TimeOut;

            // One container serves every request of this client, so cookies from one response go
            // out with later requests; with UseCookies set, non-HTTP requests throw.
            if(UseCookies) if(wr is HttpWebRequest) (wr as HttpWebRequest).CookieContainer = m_container; else throw new InvalidOperationException("Cookies can only be used with HTTP web requests!");
            return wr;
        }
    }

    public static class WebClientEx2 {
        public static Byte[] UploadValues(this WebClient wc, String strUri, params String[] Values) {
            //Values ist Key/Value-Paar! |0. Element = Key|1. Element = VALUE|2. Element = Key|...|usw.
            System.Collections.Specialized.NameValueCollection reqparm = new System.Collections.Specialized.NameValueCollection();
            // E.g. ("a","1","b","2") posts a=1 and b=2; an odd count throws before anything is
            // sent.
            if(Values.Length % 2 != 0) throw new ArgumentException("Values muss eine gerade Anzahl an Elementen haben!");
            for(Int32 i = 0; i < Values.Length; i += 2) reqparm.Add(Values[i], Values[i + 1]);

            return wc.UploadValues(strUri, reqparm);
        }
    }
}
