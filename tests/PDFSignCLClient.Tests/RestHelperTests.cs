/*
 * Checks RestHelper with no service running: InitClient refuses addresses that are not absolute
 * http or https, and the calls the workers make answer instead of throwing.
 */
using System;
using Xunit;

namespace PDFSignCLClient.Tests
{
    public class RestHelperTests
    {
        [Fact]
        public void RefusesAddressesThatAreNotHttp()
        {
            RestHelper client = new RestHelper();
            Assert.Throws<ArgumentException>(() => client.InitClient("ftp://localhost/PDFSignServiceREST", "admin", "x"));
            // A bare name is not an absolute URI, so Uri.TryCreate fails before the scheme is
            // checked.
            Assert.Throws<ArgumentException>(() => client.InitClient("PDFSignServiceREST", "admin", "x"));
        }

        // The workers call GetStatus and DownloadResult outside any try: an exception would end the process.
        [Fact]
        public void CallsTheWorkersMakeNeverThrowWhenTheServiceIsDown()
        {
            RestHelper client = new RestHelper();
            // Nothing is expected to listen on port 1, so each request fails and Get returns null:
            // GetStatus then yields -1, and the other two calls yield null.
            client.InitClient("http://localhost:1/PDFSignServiceREST", "admin", "x");
            Assert.NotEqual(4, client.GetStatus("job"));
            Assert.Null(client.DownloadResult("job", 0, false));
            Assert.Null(client.GetSettingsCollection());
        }
    }
}
