using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;

namespace PDFSignCLClient
{
    /// <summary>
    /// Client of the PDF-signing REST service. Every call opens its own WebClient and sends the
    /// HTTP Basic credentials, so the upload and download workers may call it at the same time.
    /// </summary>
    public class RestHelper
    {
        private string serviceUrl;
        private string authorization;

        public void InitClient(string serviceUrl, string userName, string password)
        {
            Uri uri;
            if (!Uri.TryCreate(serviceUrl, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new ArgumentException("ServiceURL is no http or https address: " + serviceUrl);
            this.serviceUrl = serviceUrl.TrimEnd('/');
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
        }

        // null when the service can't be reached or refuses
        public EngineSettings[] GetSettingsCollection()
        {
            byte[] data = Get("/settings");
            return data == null ? null : Deserialize<EngineSettings[]>(data);
        }

        // the profile's XML, or null
        public byte[] DownloadProfile(string name)
        {
            return Get("/profiles/" + Uri.EscapeDataString(name));
        }

        // throws when the service refuses the document
        public UploadJobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data)
        {
            string query = "?ext=" + Uri.EscapeDataString(ext) + "&settingsName=" + Uri.EscapeDataString(settingsName)
                + "&gfiName=" + Uri.EscapeDataString(gfiName) + "&maxPages=" + maxPages
                + "&additionalOutput=" + Uri.EscapeDataString(additionalOutput) + "&label=" + Uri.EscapeDataString(label) + "&priority=" + priority;
            using (WebClient client = CreateClient())
                return Deserialize<UploadJobResult>(client.UploadData(serviceUrl + "/jobs" + query, data));
        }

        // 4 when the signed result is ready; -1 when the service can't be asked
        public int GetStatus(string jobGuid)
        {
            byte[] data = Get("/jobs/" + jobGuid + "/status");
            int status;
            return (data != null && int.TryParse(Encoding.UTF8.GetString(data), out status)) ? status : -1;
        }

        // the signed document, or null
        public byte[] DownloadResult(string jobGuid, int index, bool removeDocumentOnRetrieve)
        {
            return Get("/jobs/" + jobGuid + "/result/" + index + "?removeDocumentOnRetrieve=" + removeDocumentOnRetrieve);
        }

        private WebClient CreateClient()
        {
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.Authorization] = authorization;
            return client;
        }

        // Never throws: the workers call it outside any try.
        private byte[] Get(string path)
        {
            try
            {
                using (WebClient client = CreateClient())
                    return client.DownloadData(serviceUrl + path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static T Deserialize<T>(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
                return (T)new XmlSerializer(typeof(T)).Deserialize(ms);
        }
    }
}
