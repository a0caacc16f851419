/*
 * Checks whether a URL can be reached by requesting it through the system default proxy with the
 * current user's default credentials. The internal wrapper turns any exception into false and puts
 * the exception message into msg.
 */
using System;
using System.Net;

namespace Welverio.CB.XBRL_Converter.Model
{
    public static class InternetAccessChecker
    {

        /// <summary>
        /// msg is changed only when an exception occurs; on success it keeps whatever the caller
        /// passed in.
        /// </summary>
        internal static bool IsInternetAccesibleForDownloadFiles(out IWebProxy defaultWebProxy, ref string msg, string url)
        {
            bool hasInternet = false;
            defaultWebProxy = null;
            try
            {
                CheckInternet(out defaultWebProxy, out hasInternet, url);
            }
            catch (Exception ex)
            {
                hasInternet = false;
                msg = ex.Message;
            }
            return hasInternet;
        }

        public static void CheckInternet(out IWebProxy defaultWebProxy, out bool hasInternet, string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            defaultWebProxy = WebRequest.DefaultWebProxy;
            defaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
            request.Proxy = defaultWebProxy;

            request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1)";
            // Gives the request a 10-second timeout. Error status codes and timeouts make
            // GetResponse throw rather than return, so they reach the wrapper's catch.
            request.Timeout = 10000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Only status 200 counts as access; any other returned status gives false.
                hasInternet = response.StatusCode == HttpStatusCode.OK;
                response.Close();
            }
        }
    }
}
