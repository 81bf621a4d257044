namespace PDFSignCLClient
{
    /// <summary>
    /// The service's answer to an upload: the id of the new job and the pages it read
    /// </summary>
    public class UploadJobResult
    {
        public string JobGuid { get; set; }
        public int PageCount { get; set; }
    }
}
