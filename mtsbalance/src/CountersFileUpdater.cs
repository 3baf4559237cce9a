/*
 * Downloads a fresh counters definition XML in the background, copies the balance and limit regex
 * patterns from its root attributes into the settings, and saves the document as the shared
 * counters file. CheckForUpdate only starts the request, and ResponseCallback does all the work
 * later, when the request completes. SaveMyCountersFile writes the per-phone subset of that
 * document that the parser builds.
 */
using System;
using System.Net;
using System.Xml.Linq;
using System.IO;
using System.IO.IsolatedStorage;

namespace braravex.w7p.mtsbalance
{
    public class CountersFileUpdater
    {
        public void CheckForUpdate()
        {
            var counters_feed = HttpWebRequest.Create(ApplicationSettings.CountersFileUpdatePath);
            // The request object is passed as the async state so the callback can end this same
            // request.
            counters_feed.BeginGetResponse(new AsyncCallback(ResponseCallback), counters_feed);
        }

        public void ResponseCallback(IAsyncResult result)
        {
            var request = (HttpWebRequest)result.AsyncState;
            IsolatedStorageFileStream stream = null;
            WebResponse response = null;
            try
            {
                response = request.EndGetResponse(result);

                var responseStream = response.GetResponseStream();
                XDocument xd = XDocument.Load(responseStream);
                responseStream.Close();
                // Both attributes are read before either pattern is stored, so a missing one
                // changes neither. Both patterns are updated before the file is written, so a
                // failed write leaves new patterns with the old counters file.
                var limit = xd.Root.Attribute("limit").Value;
                App.AppSettings.BalanceParserString = xd.Root.Attribute("balance").Value;
                App.AppSettings.LimitParserString = limit;
                using (IsolatedStorageFile storeFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                        stream = storeFile.OpenFile(ApplicationSettings.CountersFilePath, FileMode.Create, FileAccess.Write);
                        xd.Save(stream);
                        // The timestamp and flag are set only after Save returns, so a failed
                        // write leaves NeedNewCountersBase as it was.
                        App.AppSettings.LastCountersFileUpdate = DateTime.Now;
                        App.AppSettings.NeedNewCountersBase = false; 
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                // The stream and response are closed here rather than in using blocks, so they are
                // released on both success and failure.
                if (stream != null)
                {
                    stream.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }

        }

        public static void SaveMyCountersFile(XDocument myxd, string myCountersFile)
        {
            using (IsolatedStorageFile storeFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // CreateFile overwrites any existing file of that name.
                var stream = storeFile.CreateFile(myCountersFile);
                myxd.Save(stream);
                stream.Close();
            }
        }
    }
}
