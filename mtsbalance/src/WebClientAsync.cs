/*
 * Fetches a URL asynchronously, by GET or by a form POST, through a cookie container supplied by
 * the caller. The body is read as text, either through a Windows-1251 decoder or a StreamReader,
 * and passed to OnGetContentComplete. A WebException is reported through the same event as a fixed
 * error text with the exception appended, so callers tell failures apart only by content. The
 * callbacks run on the request's background thread, not the UI thread.
 */
using System;
using System.Net;
using System.IO;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text;

namespace braravex.w7p.mtsbalance
{
    public class WebClientAsync
    {
        public delegate void GetContentResult(string result);
        public event GetContentResult OnGetContentComplete;
        /// <summary>
        /// Must be set before the response arrives; it is read in ReadWebRequestCallback.
        /// </summary>
        public bool UseWindows1251 = false;

        public void StartGetContent(string uri, string postData, ref CookieContainer cookies, bool useGet)
        {
            var requestUri = new Uri(uri);
            var webRequest = (HttpWebRequest)WebRequest.Create(requestUri);
            // The same container is used for every request that receives it, so cookies set by one
            // response are sent with later requests.
            webRequest.CookieContainer = cookies;
            if (!useGet)
            {
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                // The request and its form data travel together in AsyncState, because the
                // callback needs both.
                webRequest.BeginGetRequestStream(GetRequestStreamCallback,
                    new Tuple<HttpWebRequest, string>(webRequest, postData));
            }
            else
                webRequest.BeginGetResponse(ReadWebRequestCallback, webRequest);
        }

         private void ReadWebRequestCallback(IAsyncResult callbackResult)
        {
            var webRequest = (HttpWebRequest)callbackResult.AsyncState;
            try
            {
                var webResponse = (HttpWebResponse)webRequest.EndGetResponse(callbackResult);
                string content;
                if (UseWindows1251)
                {
                    var sb = new StringBuilder();
                    using (BinaryReader reader = new BinaryReader(webResponse.GetResponseStream()))
                    {
                        Encoding win1251 = new Windows1251Encoding();
                        // Windows-1251 is a single-byte encoding, so cutting the stream into
                        // 1024-byte chunks never splits a character.
                        var buffer = new byte[1024];
                        int size;
                        while((size = reader.Read(buffer, 0, 1024))!=0)
                        {
                            var str = win1251.GetString(buffer, 0, size);
                            sb.Append(str);
                        }
                    }
                    content = sb.ToString();
                }
                else
                    using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        content = streamReader.ReadToEnd();
                    }
                webResponse.Close();
                if (OnGetContentComplete != null) 
                    OnGetContentComplete.Invoke(content);
            }
            catch (WebException ex)
            {
                if (OnGetContentComplete != null) 
                    OnGetContentComplete.Invoke("Ошибка подключения к интернет." + ex);
            }
        }
        /// <summary>
        /// Writes the UTF-8 encoded form data before requesting the response. The data must already
        /// be URL-encoded by the caller. A connection failure gives the same error text as a
        /// failed response.
        /// </summary>
        private void GetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            var webRequest = ((Tuple<HttpWebRequest, string>) asynchronousResult.AsyncState).Item1;
            try
            {
                var postStream = webRequest.EndGetRequestStream(asynchronousResult);
                var byteArray = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(((Tuple<HttpWebRequest, string>)asynchronousResult.AsyncState).Item2);
                postStream.Write(byteArray, 0, byteArray.Length);
                postStream.Close();
                // The response is requested only after the body is written and the stream closed.
                webRequest.BeginGetResponse(ReadWebRequestCallback, webRequest);
            }
            catch (WebException ex)
            {
                if (OnGetContentComplete != null)
                    OnGetContentComplete.Invoke("Ошибка подключения к интернет." + ex);
            }
        }

        /// <summary>
        /// Private two-item holder. Inside this class it takes the place of any other type named
        /// Tuple.
        /// </summary>
        class Tuple<T1, T2>
        {
            public T1 Item1 {get;set;}
            public T2 Item2 {get;set;}
            public Tuple(T1 item1, T2 item2)
            {
                Item1 = item1;
                Item2 = item2;
            }
        }

    }
}
