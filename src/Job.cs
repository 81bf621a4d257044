/*
 * Tracks one PDF through a remote signing service: upload from InputFile, polling and download to
 * OutputFile, then removal of the source. Worker threads of the dispatcher call UploadFile while
 * the job is collected and DownloadFile while it is uploaded, and each call moves Status forward
 * or records a failure. Assigning Error counts one attempt, so success paths write _Error directly
 * instead. Progress and event messages go into the job's errors list, which the dispatcher copies
 * into its own log when the job leaves the queue. All jobs share one static REST client taken from
 * the helper class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PDFSignCLClient
{
    /// <summary>
    /// Representation of individual job
    /// </summary>
    public class Job
    {
        // main model to access a REST service
        static internal RestHelper restHelper = PDFSignCLClientHelper.restHelper;

        #region Properties
        internal string InputFile { get; set; }
        internal string OutputFile { get; set; }
        internal string Profile { get; set; }
        internal string JobGuID { get; set; }

        private int _MaxAttempts;
        /// <summary>
        /// Zero or negative values read back as 1, so a job always gets at least one try;
        /// CreateJobs passes 5.
        /// </summary>
        internal int MaxAttempts
        {
            get
            {
                if (_MaxAttempts > 0)
                    return _MaxAttempts;
                else
                    return 1;
            }
            set { _MaxAttempts = value; }
        }

        private int _WaitingTime;
        /// <summary>
        /// Seconds between retries; zero or negative gives 10. The dispatcher adds it to the
        /// current time when it schedules a retry.
        /// </summary>
        internal int WaitingTime
        {
            get
            {
                if (_WaitingTime > 0)
                    return _WaitingTime;
                else
                    return 10; // seconds
            }
            set { _WaitingTime = value; }
        }

        /// <summary>
        /// Failed tries so far, shared by the upload and download stages. It is reset only when the
        /// job finishes or when CreateJobs queues the same input again.
        /// </summary>
        internal int CountAttempts { get; set; }
        /// <summary>
        /// Earliest time a retried job may be claimed again; GetNextJob checks it only once
        /// CountAttempts is above zero.
        /// </summary>
        internal DateTime AllowedStartTime;

        internal int Counter { get; set; }

        /// <summary>
        /// Number of uploads in flight across all jobs. It is changed with Interlocked because
        /// several upload threads run at once.
        /// </summary>
        private static int _uploadCounter = 0;
        /// <summary>
        /// Holds event messages as well as failures. AddError locks on the list itself.
        /// </summary>
        internal List<string> errors = new List<string>();

        private string _Error;
        internal string Error
        {
            get { return _Error; }
            // Every assignment counts as an attempt, even an empty string. Code that clears the
            // error after a success writes _Error instead, so the count stays unchanged.
            set
            {
                _Error = value;
                CountAttempts++;
            }
        }

        internal bool Working { get; set; }

        /// <summary>
        /// Order matters: the dispatcher's FindJob compares these values with &lt;, so collected
        /// &lt; stopped &lt; uploaded &lt; downloaded &lt; finished.
        /// </summary>
        internal enum jobStatus { collected, stopped, uploaded, downloaded, finished };
        internal jobStatus Status { get; set; }

        #endregion

        #region Upload
        
        private class UploadJobData
        {
            public string Ext { get; set; }
            public string SettingsName { get; set; }
            public int MaxPages { get; set; }
            public string AdditionalOutput { get; set; }
            public string Label { get; set; }
            public string FilePath { get; set; }
            public int Priority { get; set; }
            public string GfiName { get; set; }

            public UploadJobData()
            {
                Ext = "";
                SettingsName = "";
                AdditionalOutput = "";
                Priority = 5;
                GfiName = "";
            }
        }

        /// <summary>
        /// Runs only from collected. A read-only file stops the job for good. A locked or missing
        /// file, or a failed upload, only counts an attempt, so the dispatcher retries after
        /// WaitingTime until MaxAttempts is reached. On success this method clears Working, sets
        /// the status to uploaded and logs an upload event.
        /// </summary>
        internal void UploadFile()
        {
            if (Status != jobStatus.collected)
                return;
            // in this place checking the current file and not included in internal method so as not to insert it into a queue being in the locked state.
            if (File.Exists(InputFile))
            {
                if (IsFileReadOnly(InputFile))
                {
                    Error = PDFSignCLClient.Properties.Resources.ReadOnly;
                    Status = jobStatus.stopped;
                    return;
                }
                if (IsLocked(InputFile))
                {
                    Error = PDFSignCLClient.Properties.Resources.FileIsBlocked + ": " + InputFile;
                    return;
                }
                try
                {
                    // Sent as the page limit, together with the lower-case extension without its
                    // dot: for 'Doc.PDF' the label is 'Doc.PDF' and ext is 'pdf'.
                    int maxPages = 10;
                    string label = Path.GetFileName(InputFile);
                    string ext = Path.GetExtension(InputFile).ToLower().TrimStart('.');
                    UploadJobData uploadData = new UploadJobData
                    {
                        Ext = ext,
                        SettingsName = this.Profile,
                        MaxPages = maxPages,
                        Label = label,
                        FilePath = InputFile,
                        Priority = 5,
                        GfiName = ""
                    };
                    // This call is synchronous and swallows errors: an upload that gave no
                    // JobGuID counts a failed attempt, like the other upload errors.
                    UploadJob(uploadData);
                    if (String.IsNullOrEmpty(JobGuID))
                        throw new Exception(PDFSignCLClient.Properties.Resources.UploadFailed);
                    Status = jobStatus.uploaded;                            
                    Working = false;
                    _Error = String.Empty;
                    AddError(PDFSignCLClient.Properties.Resources.eventUpload + ": " + InputFile);
                }
                catch (Exception e)
                {
                    Error = e.Message;
                }
            }
            else
                // File does not exist!
                Error = PDFSignCLClient.Properties.Resources.FileNotExist;
        }

        /// <summary>
        /// Reads the whole file into memory and sends it with the extension upper-cased. JobGuID is
        /// set only when the service returns a non-empty guid and at least one page. Any exception
        /// is swallowed, which leaves JobGuID as it was.
        /// </summary>
        private void UploadJob(UploadJobData uploadData)
        {
            IncrementUploadCounter();
            try
            {
                UploadJobResult uploadResult = restHelper.UploadJobEx8(uploadData.Ext.ToUpper(), uploadData.SettingsName, uploadData.GfiName, uploadData.MaxPages, uploadData.AdditionalOutput,
                                        uploadData.Label, uploadData.Priority, File.ReadAllBytes(uploadData.FilePath));
                if (!string.IsNullOrEmpty(uploadResult.JobGuid) && uploadResult.PageCount > 0)
                    JobGuID = uploadResult.JobGuid;
            }
            catch
            { }
            finally
            {
                // Sits in finally so the shared counter drops even when the request throws.
                DecrementUploadCounter();
            }
        }

        private static void IncrementUploadCounter()
        {
            Interlocked.Increment(ref _uploadCounter);
        }

        private static void DecrementUploadCounter()
        {
            Interlocked.Decrement(ref _uploadCounter);
        }

        #endregion

        #region Download

        /// <summary>
        /// Acts only when the job is uploaded and the service reports status code 4 for its guid.
        /// Any other code does nothing and counts no attempt, so the job is polled again. An empty
        /// or missing result counts an attempt. After a successful write, the second block runs in
        /// the same call: it deletes the input when it differs from the output and marks the job
        /// finished.
        /// </summary>
        internal void DownloadFile()
        {
            if (Status == jobStatus.uploaded && restHelper.GetStatus(JobGuID) == 4)
            {
                    bool removeDocumentOnRetrieve = false;
                    byte[] fileData = restHelper.DownloadResult(JobGuID, 0, removeDocumentOnRetrieve);
                    if ((fileData == null) || (fileData.Length == 0))
                        Error = PDFSignCLClient.Properties.Resources.DownloadFailed + ": " + InputFile;
                    else
                    {
                        try
                        {
                            string dir = Path.GetDirectoryName(OutputFile);
                            if (!Directory.Exists(dir))
                                Directory.CreateDirectory(dir);

                            // Checked before the write so the log can note that an existing output
                            // was replaced.
                            bool isOverWritten = File.Exists(OutputFile);
                            File.WriteAllBytes(OutputFile, fileData);
                            
                            Status = jobStatus.downloaded;
                            _Error = String.Empty;
                            AddError(PDFSignCLClient.Properties.Resources.eventDownload + ": " + OutputFile);
                            if (isOverWritten)
                                AddError(PDFSignCLClient.Properties.Resources.FileIsOverwritten + ": " + OutputFile);
                        }
                        catch (Exception e)
                        {
                            Error = e.Message;
                        }
                    }
            }
            if (Status == jobStatus.downloaded)
            {
                try
                {
                    // Compared case-insensitively, so 'C:\a.pdf' and 'c:\A.PDF' count as the same
                    // file and an in-place result is not deleted.
                    if (InputFile.ToUpper()!=OutputFile.ToUpper())
                    {
                        File.Delete(InputFile);
                        AddError(PDFSignCLClient.Properties.Resources.eventDeleted + ": " + InputFile);
                    }
                    Status = jobStatus.finished;
                    _Error = String.Empty;
                    CountAttempts = 0;
                }
                catch (Exception e)
                {
                    Error = e.Message;
                }
            }
        }

        #endregion

        #region Common
        /// <summary>
        /// Every job starts collected, idle and without error. MaxAttempts and WaitingTime fall
        /// back to 1 and 10 when the given values are not positive.
        /// </summary>
        internal Job(string inputFile, string outputFile, string profile, int maxAttempts, int waitingTime)
        {
            InputFile = inputFile;
            OutputFile = outputFile;
            Profile = profile;
            MaxAttempts = maxAttempts;
            WaitingTime = waitingTime;
            Status = jobStatus.collected;
            Working = false;
            _Error = "";
        }

        private void AddError(string err)
        {
            lock (errors)
                errors.Add(err);
        }

        /// <summary>
        /// Tests the file by opening it for writing, which does not truncate its content. Returns
        /// true when the open fails for any reason, including missing access rights, and also when
        /// the file does not exist.
        /// </summary>
        public static bool IsLocked(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    using (FileStream s = File.OpenWrite(filePath))
                        s.Close();
                    return false;
                }
                catch { }
            }
            return true;
        }

        /// <summary>
        /// Reads the file system's read-only attribute for the path.
        /// </summary>
        private bool IsFileReadOnly(string filePath)
        {
            var info = new FileInfo(filePath);
            return info.IsReadOnly;
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name or path with '_', e.g. 'a:b?.pdf'
        /// becomes 'a_b_.pdf'.
        /// </summary>
        private string CheckFileName(string fileName)
        {
            string str = fileName;
            foreach (char ch in Path.GetInvalidFileNameChars())
                str = str.Replace(ch.ToString(), "_");
            foreach (char ch in Path.GetInvalidPathChars())
                str = str.Replace(ch.ToString(), "_");
            return str;
        }
        #endregion
    }
}
