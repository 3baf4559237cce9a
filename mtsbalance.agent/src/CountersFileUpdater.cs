using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.IO.IsolatedStorage;
using System.IO;

namespace braravex.w7p.mtsbalance
{
    /// <summary>
    /// Class that updates counters base from a server
    /// </summary>
    public class CountersFileUpdater
    {

        /// <summary>
        /// Проверяет обновления базы счетчика с сервера
        /// </summary>
        public void CheckForUpdate()
        {
            HttpWebRequest request;

            request = (HttpWebRequest)WebRequest.Create(ApplicationSettings.CountersFileUpdatePath);
            request.BeginGetResponse(ResponseCallback, request);

        }

        /// <summary>
        /// Обработка ответа сервера на наш запрос.
        /// </summary>
        /// <param name="result">Результат асинхронной операции отправки веб-запроса.</param>
        public void ResponseCallback(IAsyncResult result)
        {
            HttpWebRequest request = (HttpWebRequest)result.AsyncState;
            IsolatedStorageFileStream isfs = null;
            WebResponse response = null;
            try
            {
                response = request.EndGetResponse(result);
                Stream stream = response.GetResponseStream();
                XDocument xdocument = XDocument.Load(stream);
                stream.Close();

                // Both attributes are required and read before either is stored; if either is
                // missing, the exception is swallowed and neither pattern nor the file changes.
                string limit = xdocument.Root.Attribute("limit").Value;
                App.AppSettings.BalanceParserString = xdocument.Root.Attribute("balance").Value;
                App.AppSettings.LimitParserString = limit;

                using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // The shared counters base is overwritten only after the download has parsed
                    // as XML.
                    isfs = storage.OpenFile(ApplicationSettings.CountersFilePath, FileMode.Create, FileAccess.Write);
                    xdocument.Save(isfs);
                    // The time and flag are set before the stream is closed in finally, so a
                    // failure while closing does not undo them.
                    App.AppSettings.LastCountersFileUpdate = DateTime.Now;
                    App.AppSettings.NeedNewCountersBase = false;
                }
            }
            catch (Exception) { }
            finally
            {
                if (isfs != null)
                {
                    isfs.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }

        }


        /// <summary>
        /// Записывает себе файл с счетчиками с информацией о лимите/балансе и именем корневого узла
        /// </summary>
        public static void SaveMyCountersFile(XDocument myxd, string myCountersFile)
        {

            using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
            {

                // CreateFile replaces any existing per-phone file.
                IsolatedStorageFileStream writer = myStore.CreateFile(myCountersFile);

                myxd.Save(writer);

                writer.Close();

            }


        }
    }
}
