/*
 * A WebClient whose requests each get a configurable timeout in milliseconds, defaulting to 300000
 * (five minutes), and their own cookie container.
 */
using System;
using System.Net;
using System.Net.Cache;
namespace Synotec.Mobile.Utils
{
    public class WebDownload : WebClient
    {
        private int _timeout;
        public WebDownload() : base()
        {
            this._timeout = 300000;
        }
        public WebDownload(int timeout) : base() { this._timeout = timeout; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest wRequest = base.GetWebRequest(address) as HttpWebRequest;
            // A new container for each request means cookies from one download are not sent with
            // the next.
            wRequest.CookieContainer = new CookieContainer();

            wRequest.Timeout = this._timeout;
            return wRequest;
        }
    }
}
