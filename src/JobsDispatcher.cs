/*
 * Holds the queue of jobs keyed by input path and drives them through upload and download with two
 * pools of worker threads. CreateJobs fills the queue from a PDF path, a folder or a text file of
 * paths. Start then launches one coordinator for uploads and one for downloads, each running
 * numThreads workers, and blocks until both pools end. Workers claim a job by setting Working
 * under the jobs lock, call the job's stage method, then log, remove, release or reschedule it.
 * Job messages end up in the errors list, which the caller reads through GetErrors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PDFSignCLClient
{
    public class JobsDispatcher
    {
        private int _numThreads;
        /// <summary>
        /// Worker count per pool. Values below 1 give 1, so at least one upload thread and one
        /// download thread run.
        /// </summary>
        public int numThreads
        {
            get
            {
                if (_numThreads > 0)
                    return _numThreads;
                else
                    return 1;
            }
            set { _numThreads = value; }
        }

        /// <summary>
        /// The coordinator threads clear these flags when their workers end, and Start polls both.
        /// </summary>
        private bool Uploading = true;
        private bool Downloading = true;
        /// <summary>
        /// The field is reused for both coordinators, so after Start it refers to the download one.
        /// </summary>
        private Thread coordinatorThread;

        /// <summary>
        /// Keyed by InputFile with the default ordinal comparer, so two spellings of a path that
        /// differ only in case become separate jobs.
        /// </summary>
        private Dictionary<string, Job> jobs = new Dictionary<string, Job>();

        /// <summary>
        /// Collects timestamped messages from several worker threads; access is under a lock on the
        /// list itself.
        /// </summary>
        public List<string> errors = new List<string>();

        private class JobStatusData
        {
            public string Status { get; set; }
            public string Error { get; set; }
            public JobStatusData() { }
        }

        // Getting list of errors
        public string[] GetErrors()
        {
            // Returns a copy, so callers can iterate while workers keep adding.
            lock (errors)
                return errors.ToArray();
        }
        // Adding one error to common list of errors
        private void AddError(string err)
        {
            lock (errors)
                errors.Add("[" + DateTime.Now + "]; " + err);
        }

        /// <summary>
        /// Claims the first idle job in startStatus that still has attempts left and has either
        /// never failed or passed its retry time. Setting Working inside the lock keeps two threads
        /// from taking the same job. Because AllowedStartTime is checked only after a failure, a
        /// download that found the service not ready can be claimed again at once, since that case
        /// counts no attempt. Returns null when nothing qualifies.
        /// </summary>
        internal Job GetNextJob(Job.jobStatus startStatus)
        {
            lock (jobs)
                foreach (Job j in jobs.Values)
                    if (!j.Working && j.Status == startStatus)
                        if ((j.CountAttempts > 0 && j.AllowedStartTime <= DateTime.Now) || j.CountAttempts == 0)
                            if (j.CountAttempts < j.MaxAttempts)
                            {
                                j.Working = true;
                                return j;
                            }
            return null;
        }

        /// <summary>
        /// Removing under the lock keeps GetNextJob and FindJob from seeing the dictionary change
        /// while they enumerate it.
        /// </summary>
        internal void RemoveJob(Job job)
        {
            lock (jobs)
                jobs.Remove(job.InputFile);
        }

        #region Start uploading and downloading
        /// <summary>
        /// Copies the caller's culture to the coordinators so localized resource strings match the
        /// caller. Then blocks, polling every 100 ms, until both pools have ended.
        /// </summary>
        public void Start()
        {
            coordinatorThread = new Thread(Upload);
            coordinatorThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            coordinatorThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            coordinatorThread.Start();

            coordinatorThread = new Thread(Download);
            coordinatorThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            coordinatorThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            coordinatorThread.Start();

            while (Uploading || Downloading)
                Thread.Sleep(100);
        }

        private void Upload()
        {
            // Workers inherit this thread's culture, which Start copied from the caller.
            Thread[] threads = new Thread[numThreads];
            for (int i = 0; i < numThreads; i++)
            {
                threads[i] = new Thread(UploadFiles);
                threads[i].CurrentCulture = Thread.CurrentThread.CurrentCulture;
                threads[i].CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                threads[i].Start();
            }
            // Waits until no worker is alive. Each worker ends on its own once FindJob sees no job
            // left below its finish status.
            while (true)
            {
                bool notAlive = true;
                for (int i = 0; i < numThreads; i++)
                    if (threads[i].IsAlive)
                    {
                        notAlive = false;
                        break;
                    }
                if (notAlive)
                    break;
                else
                    Thread.Sleep(100);
            }
            Uploading = false;
        }

        private void Download()
        {
            Thread[] threads = new Thread[numThreads];
            for (int i = 0; i < numThreads; i++)
            {
                threads[i] = new Thread(DownloadFiles);
                threads[i].CurrentCulture = Thread.CurrentThread.CurrentCulture;
                threads[i].CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                threads[i].Start();
            }
            while (true)
            {
                bool notAlive = true;
                for (int i = 0; i < numThreads; i++)
                    if (threads[i].IsAlive)
                    {
                        notAlive = false;
                        break;
                    }
                if (notAlive)
                    break;
                else
                    Thread.Sleep(100);
            }
            Downloading = false;
        }
        #endregion

        private delegate string[] GetJobGuidsSyncDelegate();
        /// <summary>
        /// Lists the JobGuID of each queued job; jobs without a successful upload give null.
        /// </summary>
        private string[] GetJobGuidsSync()
        {
            List<string> jobGuids = new List<string>();
            foreach (var j in jobs)
                jobGuids.Add(j.Value.JobGuID);
            return jobGuids.ToArray();
        }

        /// <summary>
        /// The source extension decides how jobs are made: empty means a folder, '.pdf' one file,
        /// '.txt' a list of paths, and anything else only logs an error. Jobs are gathered in a
        /// temporary list and then merged into the queue. Every job gets 5 attempts with 10 seconds
        /// between them.
        /// </summary>
        public void CreateJobs(string sourceFilePath, string destinationFilePath, string profile, bool subdirs)
        {
            string src = sourceFilePath;
            string dst = destinationFilePath;
            int maxAttempts = 5;
            int waitingTime = 10;
            List<Job> TempListFiles = new List<Job>();
            
            string ext = String.Empty;
            try
            {
                // If GetExtension throws, ext stays empty, so the source is then handled as a
                // folder and any listing error is logged there as well.
                ext = Path.GetExtension(src);
            }
            catch
            { AddError("Parameter /src " + PDFSignCLClient.Properties.Resources.HasErrors); }
            if (ext.ToUpper() == "" || ext.ToUpper() == ".PDF") // source is a file or directory
                AddJobs(ref TempListFiles, ext, src, dst, subdirs, maxAttempts, waitingTime, profile);
            else if (ext.ToUpper() == ".TXT") // source is a file with a list of file paths
            {
                if (File.Exists(src))
                {
                    try
                    {
                        // Lines are read one at a time, and src, dst and ext are reused for each
                        // line. For example, 'C:\in\a.pdf;C:\out\a.pdf' makes one job, while
                        // 'C:\in' makes a job for each PDF in that folder, written beside its
                        // source. A read failure ends the loop and logs one error; jobs already
                        // gathered are still queued.
                        foreach (string line in File.ReadLines(src))
                        {
                            if (!String.IsNullOrWhiteSpace(line))
                            {
                                // Each line is a path to a file or folder,
                                // also may contain a path to a destination file relative to the source and the separator ';'
                                if (line.Contains(";"))
                                {
                                    // The format is "source;destination". A line with only one
                                    // non-empty part, such as "a.pdf;", has no destination.
                                    string[] parts = line.Split(new char[]{';'},StringSplitOptions.RemoveEmptyEntries);
                                    src = parts[0];
                                    dst = parts.Length > 1 ? parts[1] : String.Empty;
                                    ext = Path.GetExtension(src);
                                    AddJobs(ref TempListFiles, ext, src, dst, subdirs, maxAttempts, waitingTime, profile);
                                }
                                else
                                {
                                    ext = Path.GetExtension(line);
                                    AddJobs(ref TempListFiles, ext, line, "", subdirs, maxAttempts, waitingTime, profile);
                                }
                            }
                        }
                    }
                    catch
                    { AddError("Parameter /src " + PDFSignCLClient.Properties.Resources.HasErrors); }
                }
                else
                    AddError(src + ". " + PDFSignCLClient.Properties.Resources.FileNotExist);
            }
            else AddError("Parameter /src " + PDFSignCLClient.Properties.Resources.HasErrors);
            

      
            // A path that is already queued is not duplicated; the existing job is reset to
            // collected with no attempts. Error is set first because its setter counts an attempt,
            // which the next line then clears.
            foreach (Job j in TempListFiles)
                lock (jobs)
                    try
                    {
                        jobs.Add(j.InputFile, j);
                    }
                    catch (ArgumentException)
                    {
                        jobs[j.InputFile].Error = "";
                        jobs[j.InputFile].CountAttempts = 0;
                        jobs[j.InputFile].Status = Job.jobStatus.collected;
                    }
        }
        #region auxiliary methods
        /// <summary>
        /// A '.pdf' path becomes one job, written over its own source when no output is given. An
        /// empty extension is treated as a folder. Any other extension adds nothing and logs
        /// nothing.
        /// </summary>
        private void AddJobs(ref List<Job> TempListFiles, string ext, string inputPath, string outputPath, bool ProcessSubfolders, int MaxAttempts, int WaitingTime, string Profile)
        {
            if (ext.ToUpper() == ".PDF")
            {
                if (String.IsNullOrWhiteSpace(outputPath))
                    outputPath = inputPath;
                Job j = new Job(inputPath, outputPath, Profile, MaxAttempts, WaitingTime);
                try
                {
                    TempListFiles.Add(j);
                }
                catch { }
            }
            else if (ext.ToUpper() == "")
                AddFilesToList(ref TempListFiles, inputPath, outputPath, ProcessSubfolders, MaxAttempts, WaitingTime, Profile);
        }
        /// <summary>
        /// Lists '*.pdf' files, recursively when subfolders is set. With no output folder, each
        /// output path equals its input, so the result replaces the source and nothing is deleted.
        /// Otherwise the output keeps the file name and, with subfolders, the relative folder:
        /// input 'C:\in', file 'C:\in\sub\a.pdf' and output 'D:\out' give 'D:\out\sub\a.pdf', or
        /// 'D:\out\a.pdf' without subfolders.
        /// </summary>
        private void AddFilesToList(ref List<Job> TempListFiles, string inputFolder, string outputFolder, bool subfolders, int maxAttempts, int waitingTime, string profile)
        {
            // Adding to the list of files having extension pdf
            string[] files = null;
            try
            {
                // Errors such as a missing folder give no jobs and an error entry.
                files = Directory.GetFiles(inputFolder, "*.pdf", subfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            }
            catch (Exception e)
            { AddError(inputFolder + ". " + e.Message); }
            if (files != null)
                foreach (string file in files)
                {
                    string outDir = outputFolder;
                    if (String.IsNullOrWhiteSpace(outputFolder))
                        outDir = Path.GetDirectoryName(file);
                    else if (subfolders)
                        outDir = Path.GetDirectoryName(Path.Combine(outputFolder, file.Substring(inputFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
                    string fileName = Path.GetFileName(file);
                    Job j = new Job(file, Path.Combine(outDir, fileName), profile, maxAttempts, waitingTime);
                    try
                    {
                        TempListFiles.Add(j);
                    }
                    catch { }
                }
        }
        #endregion
        /// <summary>
        /// True while any queued job has a status ranked below TopStatus in the enum order.
        /// Download workers therefore also wait while uploads are pending, since collected and
        /// uploaded both rank below finished.
        /// </summary>
        private bool FindJob(Job.jobStatus TopStatus)
        {
            lock (jobs)
                foreach (var j in jobs)
                    if (j.Value.Status < TopStatus)
                        return true;
            return false;
        }

        private void UploadFiles()
        {
            ProcessFiles(Job.jobStatus.collected, Job.jobStatus.uploaded);
        }

        private void DownloadFiles()
        {
            ProcessFiles(Job.jobStatus.uploaded, Job.jobStatus.finished);
        }

        //---------------------------------------//
        private void ProcessFiles(Job.jobStatus startStatus, Job.jobStatus finishStatus)
        {
            // Loops until no job below finishStatus remains. After each stage call, the first
            // matching case decides what happens to the job. A stopped job is logged and removed.
            // A finished job, or one out of attempts, has its error and event messages logged and
            // is removed. A job that reached finishStatus is released for the next pool; any other
            // job is scheduled to retry after WaitingTime.
            while (true)
            {
                Job j = GetNextJob(startStatus);
                if (j != null)
                {
                    #region Upload and download file
                    if (startStatus == Job.jobStatus.collected)
                        j.UploadFile();
                    else if (startStatus == Job.jobStatus.uploaded)
                        j.DownloadFile();
                    #endregion Upload and download files

                    if (j.Status == Job.jobStatus.stopped)
                    {
                        AddError(j.InputFile + " : " + j.Error);
                        RemoveJob(j);
                    }

                        // status = finished or an attempt to process file is greater than specified value
                    else if (j.Status == Job.jobStatus.finished || j.CountAttempts >= j.MaxAttempts)
                    {
                        // A finished job has a blank Error, so only its event messages are copied.
                        if (!string.IsNullOrWhiteSpace(j.Error))
                            AddError(j.Error + ": " + j.InputFile);
                        foreach (string error in j.errors)
                            AddError(error);
                        RemoveJob(j);
                    }

                        // status is finished and out file is downloaded or internal status is downloaded
                    else if (j.Status == finishStatus)
                        lock (jobs)
                            j.Working = false;

                        // counter of attempts less than specified in settings
                    else if (j.CountAttempts < j.MaxAttempts)
                        lock (jobs)
                        {
                            // With WaitingTime 10, a failure at 12:00:00 lets GetNextJob claim the
                            // job again from 12:00:10.
                            j.AllowedStartTime = DateTime.Now.AddSeconds(j.WaitingTime);
                        }
                    // Runs after every case, so the retry time is already set when the job becomes
                    // claimable again.
                    j.Working = false;
                }
                else
                {
                    // if there is no collected job but they exist then continue waiting for the end of processing
                    if (FindJob(finishStatus))
                        Thread.Sleep(100);
                    else
                        break;
                }
            }
        }
        //---------------------------------------//
    }
}
