/*
 * Drives a run from command-line arguments. It reads connection settings and defaults from the
 * current user's registry and connects the shared REST client. It then parses arguments into
 * properties whose setters normalise values, and the /config setter downloads the named profile to
 * check it holds a certificate, so the client must be connected before parsing. Start fetches the
 * server's profiles, creates and runs the jobs, and writes the log. Helper messages and those
 * gathered by the dispatcher are merged only when a log path is given.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace PDFSignCLClient
{
    /// <summary>
    /// Class contains main functionality : parsing command line string
    /// connecting with specified url, load engine settings from server,
    /// create list of jobs to process, then create and start a few threads
    /// to upload and download files from server
    /// </summary>
    internal class PDFSignCLClientHelper
    {
        private readonly string AppName = PDFSignCLClient.Properties.Resources.AppName;
        // contain list of available profiles
        private List<EngineSettings> engineSettings = new List<EngineSettings>();
        // dispatcher of the list of jobs
        private JobsDispatcher jobs = new JobsDispatcher();

        /// <summary>
        /// Static so that each Job shares this client; the constructor configures it once through
        /// InitClient.
        /// </summary>
        public static RestHelper restHelper = new RestHelper();

        #region Properties

        private string ServiceUrl { get; set; }
        private string User { get; set; }
        private string Password { get; set; }
        private string Language { get; set; }
        private int MaxThreads { get; set; }

        private string _SourceFilePath;
        /// <summary>
        /// A bare name with no ':', '/' or '\' is taken from the working directory with '.PDF'
        /// added: '/src=report' in 'C:\work' gives 'C:\work\report.PDF'. Other values are kept as
        /// given, once the key and quotes are removed.
        /// </summary>
        public string SourceFilePath
        {
            get { return _SourceFilePath; }
            set
            {
                string pathValue = GetParameterValue(value, "src", false);
                if (!pathValue.Contains(":") && !pathValue.Contains("/") && !pathValue.Contains("\\"))
                    pathValue = CurrentDirectory() + @"\" + pathValue + ".PDF";
                _SourceFilePath = pathValue;
            }
        }
        private string _DestinationFilePath;
        /// <summary>
        /// Same rule as the source, except that an empty value stays empty, so outputs later go
        /// beside their inputs.
        /// </summary>
        public string DestinationFilePath
        {
            get { return _DestinationFilePath; }
            set
            {
                string pathValue = GetParameterValue(value, "dst", false);
                if (!String.IsNullOrWhiteSpace(pathValue) && (!pathValue.Contains(":") && !pathValue.Contains("/") && !pathValue.Contains("\\")))
                    pathValue = CurrentDirectory() + @"\" + pathValue + ".PDF";
                _DestinationFilePath = pathValue;
            }
        }
        private string _PDFSignProfile;
        /// <summary>
        /// Accepts the name only if the server's profile of that name has a certificate. Otherwise
        /// an error is logged and the previous profile stays, whether it came from the registry or
        /// an earlier argument.
        /// </summary>
        public string PDFSignProfile
        {
            get { return _PDFSignProfile; }
            set
            {
                // content of value => /config="Profile in english"
                string profileName = GetParameterValue(value, "config", false);
                if (!string.IsNullOrWhiteSpace(profileName))
                    if (IsContainsCertificate(profileName))
                        _PDFSignProfile = profileName;
                    else
                        AddError(profileName + ": " + PDFSignCLClient.Properties.Resources.NoCertificate);
            }
        }
        private string _LogFilePath;
        /// <summary>
        /// An empty value leaves the path unset, and then no log is written.
        /// </summary>
        public string LogFilePath
        {
            get { return _LogFilePath; }
            set
            {
                string pathValue = GetParameterValue(value, "log", false);
                if (!String.IsNullOrWhiteSpace(pathValue))
                    _LogFilePath = pathValue;
            }
        }
        /* UserInterfaceLanguage 
         * 0 use language of OS
         * 1 English
         * 2 German
        */
        private string _UserInterfaceLanguage;
        /// <summary>
        /// The value is upper-cased, so '/lang=de' is stored as '2', and any other non-empty value
        /// gives '0'. The choice is saved to the registry under the current user.
        /// </summary>
        public string UserInterfaceLanguage
        {
            get { return _UserInterfaceLanguage; }
            set
            {
                string lang = GetParameterValue(value, "lang", true);
                if (!String.IsNullOrWhiteSpace(lang))
                {
                    if (lang == "EN")
                        _UserInterfaceLanguage = "1";
                    else if (lang == "DE")
                        _UserInterfaceLanguage = "2";
                    else
                        _UserInterfaceLanguage = "0";
                    using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(PDFSignCLClient.Properties.Resources.RegistryKey + AppName))
                        rk.SetValue("language", _UserInterfaceLanguage);
                }
            }
        }
        private bool ProcessSubfolders;
        /// <summary>
        /// Only 'true', in any letter case, turns subfolder processing on.
        /// </summary>
        private void SetProcessSubfolders(string str)
        {
            string val = GetParameterValue(str, "subfolders", true);
            ProcessSubfolders = (val == "TRUE");
        }
        #endregion

        // contain list of errors
        private List<string> errors = new List<string>();
        /// <summary>
        /// Each entry is prefixed with the local time in brackets.
        /// </summary>
        private void AddError(string err)
        {
            lock(errors) 
                errors.Add("[" + DateTime.Now + "]; " + err);
        }

        /// <summary>
        /// Registry values that are missing fall back to built-in defaults. MaxThreads goes through
        /// Convert.ToInt32, so both a DWORD and a numeric string work, while a non-numeric string
        /// throws here.
        /// </summary>
        public PDFSignCLClientHelper(string[] parameters)
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback
                            = new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertValidation);
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(PDFSignCLClient.Properties.Resources.RegistryKey + AppName))
            {
                ServiceUrl = rk.GetValue("ServiceURL", @"https://localhost:8007/PDFSignServiceREST") as string;
                User = rk.GetValue("user", "admin") as string;
                Password = rk.GetValue("password", "YOUR_PASSWORD") as string;
                MaxThreads = Convert.ToInt32(rk.GetValue("MaxThreads", 5));
                // UserInterfaceLanguage
                // 0 use language of OS
                // 1 English
                // 2 German
                _UserInterfaceLanguage = rk.GetValue("language", 0) as string;
                // Last selected profile
                _PDFSignProfile = rk.GetValue("last-profile", string.Empty) as string;
            }
            InitClient(ServiceUrl, User, Password);
            System.Net.ServicePointManager.ServerCertificateValidationCallback
                            = new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertValidation);
            // Goes through the setter, which leaves an empty value empty; arguments parsed next
            // may replace it.
            DestinationFilePath = @""; // This argument can be ignored or have no value.
            LogFilePath = "";
            ProcessSubfolders = false;
            // Parsing the command line string and updating settings
            Parser(parameters);
        }

        /// <summary>
        /// Keeps only profiles whose content holds a certificate, which costs one profile download
        /// each. If no profile was chosen, the first kept one is used, and assigning it through the
        /// setter checks it again. A null settings list is logged as a failed connection and no
        /// jobs run. jobs.Start blocks until all work ends, so the log written afterwards includes
        /// every job's messages.
        /// </summary>
        public void Start()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback
                            = new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertValidation);
            jobs.numThreads = this.MaxThreads;
            engineSettings.Clear();
            EngineSettings[] settingsList = restHelper.GetSettingsCollection();
            if (settingsList != null)
            {
                foreach (EngineSettings es in settingsList)
                {
                    if (IsContainsCertificate(es.Name))
                        engineSettings.Add(es);
                }

                if (string.IsNullOrWhiteSpace(PDFSignProfile) && (engineSettings.Count > 0))
                    PDFSignProfile = engineSettings[0].Name;

                if (string.IsNullOrWhiteSpace(SourceFilePath))
                    AddError("Parameter /src " + PDFSignCLClient.Properties.Resources.HasErrors);
                else if (string.IsNullOrWhiteSpace(PDFSignProfile))
                    AddError("Parameter /config " + PDFSignCLClient.Properties.Resources.HasErrors);
                else
                {
                    jobs.CreateJobs(SourceFilePath, DestinationFilePath, PDFSignProfile, ProcessSubfolders);
                    jobs.Start();
                }
            }
            else
                AddError(PDFSignCLClient.Properties.Resources.ConnectionFailed);

            if (!String.IsNullOrWhiteSpace(LogFilePath))
                SaveToLog();
        }

        /// <summary>
        /// Dispatcher messages are added after the helper's own, so they follow them in the file.
        /// When the log path is a bare file name, dir is empty and no folder is made.
        /// </summary>
        private void SaveToLog()
        {
            // adding to the errors local list of errors reported in the jobs class
            errors.AddRange(jobs.GetErrors());
            string dir = Path.GetDirectoryName(LogFilePath);
            if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // An existing log is appended to. Only creating a new file is wrapped in a try, so a
            // failure while appending still propagates; a failure to create it is told on stderr.
            if (File.Exists(LogFilePath))
                using (StreamWriter sw = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write)))
                {
                    foreach (string msg in errors)
                        sw.WriteLine(msg);
                    sw.Close();
                }
            else
                try
                {
                    using (StreamWriter sw = new StreamWriter(new FileStream(LogFilePath, FileMode.Create, FileAccess.Write)))
                    {
                        foreach (string msg in errors)
                            sw.WriteLine(msg);
                        sw.Close();
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                }
        }

        /// <summary>
        /// Each argument is matched by substring, case-insensitively, and the first key tested
        /// wins, so one argument holding both '/src=' and '/dst=' sets only the source. A repeated
        /// key keeps its last value, and unknown arguments are ignored.
        /// </summary>
        private void Parser(string[] parameters)
        {
            if (parameters.Length > 0)
                for (int i = 0; i < parameters.Length; i++)
                {
                    string str = parameters[i];
                    if (str.ToLower().Contains("/src="))
                        SourceFilePath = str;
                    else if (str.ToLower().Contains("/dst="))
                        DestinationFilePath = str;
                    else if (str.ToLower().Contains("/config="))
                        PDFSignProfile = str;
                    else if (str.ToLower().Contains("/log="))
                        LogFilePath = str;
                    else if (str.ToLower().Contains("/lang="))
                        UserInterfaceLanguage = str;
                    else if (str.ToLower().Contains("/subfolders="))
                        SetProcessSubfolders(str);
                }
        }

        /// <summary>
        /// Downloads the profile by name and parses it as XML; a parse failure propagates to the
        /// caller. Returns true only when the root's first 'PDFSign' child has a 'certificate'
        /// child whose 'issuerorpath' attribute is not blank. Empty names and empty downloads give
        /// false.
        /// </summary>
        private bool IsContainsCertificate(string profileName)
        {
            if (String.IsNullOrEmpty(profileName))
                return false;
            byte[] profile = restHelper.DownloadProfile(profileName);
            if ((profile != null) && (profile.Length > 0))
            {
                XmlDocument xmlDoc = new XmlDocument();
                using (MemoryStream ms = new MemoryStream(profile))
                {
                    xmlDoc.Load(ms);
                    XmlElement root = xmlDoc.DocumentElement["PDFSign"];
                    if (root != null)
                    {
                        XmlElement curCert = root["certificate"];
                        if ((curCert != null) && curCert.HasAttribute("issuerorpath"))
                            return (curCert.Attributes["issuerorpath"].Value.Trim().Length > 0);
                    }
                }
            }
            return false;
        }
        
        // Getting the working directory
        private string CurrentDirectory()
        {
            // An empty result makes a bare name resolve to '\name.PDF'.
            try
            {
                return Directory.GetCurrentDirectory();
            }
            catch { return ""; }
        }

        private string GetParameterValue(string str, string parameter, bool valueToUpper)
        {
            // Every occurrence of "/key=" and every double quote is removed, wherever it appears.
            // The key match ignores case, as Parser's does, so "/SRC=x" gives "x".
            str = Regex.Replace(str, Regex.Escape("/" + parameter + "="), String.Empty, RegexOptions.IgnoreCase).Replace("\"", String.Empty);
            // With valueToUpper, '/lang=de' gives 'DE'.
            str = valueToUpper ? str.ToUpper() : str;
            return str;
        }

        //-----------------------------------------------------------

        private void InitClient(string serviceUrl, string userName, string password)
        {
            // A failure is shown in a message box and not rethrown, so the constructor goes on to
            // parse the arguments.
            try
            {
                restHelper.InitClient(serviceUrl, userName, password);
            }
            catch (Exception e)
            {
                MessageBox.Show("Initclient:" + e.Message + "\r\n" + e.StackTrace, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Method for validating server certificate
        private static bool RemoteCertValidation(object sender, X509Certificate certificate, X509Chain chain,
                                                        System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a server certificate only when the TLS check reported no policy errors.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        //-----------------------------------------------------------
    }
}
