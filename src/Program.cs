using System;
using System.Globalization;
using System.Threading;

namespace PDFSignCLClient
{
    internal static class Program
    {
        /// <summary>
        /// The dispatcher's threads copy this thread's culture, so the log comes out in the
        /// language chosen by /lang or the registry.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            PDFSignCLClientHelper helper = new PDFSignCLClientHelper(args);
            if (helper.UserInterfaceLanguage == "1")
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
            else if (helper.UserInterfaceLanguage == "2")
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de");
            helper.Start();
        }
    }
}
