namespace PDFSignCLClient
{
    /// <summary>
    /// A signing profile as the service lists it
    /// </summary>
    public class EngineSettings
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
