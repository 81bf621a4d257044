// Stand-in for the PDF-signing REST service that PDFSignCLClient talks to; the real service
// can't be had here. It serves only what RestHelper calls, under /PDFSignServiceREST on
// 127.0.0.1:8007: the profiles in profiles/ (a profile's name is its file's name), and jobs that
// sign a PDF with PDFsharp, using a self-signed certificate whose subject is the profile's
// certificate/@issuerorpath. Settings: User and Password (HTTP Basic, default admin /
// YOUR_PASSWORD), urls.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using PDFSignCLClient;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string profilesDir = Path.Combine(AppContext.BaseDirectory, "profiles");
string credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(
    (app.Configuration["User"] ?? "admin") + ":" + (app.Configuration["Password"] ?? "YOUR_PASSWORD")));
var results = new ConcurrentDictionary<string, byte[]>();
var certificates = new ConcurrentDictionary<string, X509Certificate2>();

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != credentials)
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    else
        await next();
});

var api = app.MapGroup("/PDFSignServiceREST");

api.MapGet("/settings", () => Xml(Directory.GetFiles(profilesDir, "*.xml").Order().Select(file => new EngineSettings
{
    Name = Path.GetFileNameWithoutExtension(file),
    Description = LoadProfile(file).DocumentElement.GetAttribute("description")
}).ToArray()));

api.MapGet("/profiles/{name}", (string name) => File.Exists(ProfilePath(name))
    ? Results.Bytes(File.ReadAllBytes(ProfilePath(name)), "application/xml")
    : Results.NotFound());

api.MapPost("/jobs", async (HttpRequest request, string settingsName) =>
{
    if (!File.Exists(ProfilePath(settingsName)))
        return Results.BadRequest("Unknown profile: " + settingsName);
    string subject = LoadProfile(ProfilePath(settingsName)).SelectSingleNode("/*/PDFSign/certificate/@issuerorpath")?.Value;
    if (string.IsNullOrWhiteSpace(subject))
        return Results.BadRequest("The profile names no certificate: " + settingsName);
    var data = new MemoryStream();
    await request.Body.CopyToAsync(data);
    PdfDocument document;
    try
    {
        document = PdfReader.Open(data, PdfDocumentOpenMode.Modify);
    }
    catch (Exception e)
    {
        return Results.BadRequest("The document can't be read: " + e.Message);
    }
    X509Certificate2 certificate = certificates.GetOrAdd(subject, CreateCertificate);
    DigitalSignatureHandler.ForDocument(document, new PdfSharpDefaultSigner(certificate, PdfMessageDigestType.SHA256, null),
        new DigitalSignatureOptions { AppName = "PDFSignService stand-in" });
    var answer = new UploadJobResult { JobGuid = Guid.NewGuid().ToString(), PageCount = document.PageCount };
    var signed = new MemoryStream();
    document.Save(signed);
    results[answer.JobGuid] = signed.ToArray();
    return Xml(answer);
});

// 4: the signed result is ready; 0: no such job
api.MapGet("/jobs/{jobGuid}/status", (string jobGuid) => results.ContainsKey(jobGuid) ? "4" : "0");

api.MapGet("/jobs/{jobGuid}/result/{index:int}", (string jobGuid, int index, bool removeDocumentOnRetrieve) =>
{
    byte[] data;
    if (index != 0 || !(removeDocumentOnRetrieve ? results.TryRemove(jobGuid, out data) : results.TryGetValue(jobGuid, out data)))
        return Results.NotFound();
    return Results.Bytes(data, "application/pdf");
});

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:8007");

string ProfilePath(string name) => Path.Combine(profilesDir, name + ".xml");

static XmlDocument LoadProfile(string file)
{
    var profile = new XmlDocument();
    profile.Load(file);
    return profile;
}

static X509Certificate2 CreateCertificate(string subject)
{
    var request = new CertificateRequest(subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
}

static IResult Xml<T>(T value)
{
    var data = new MemoryStream();
    new XmlSerializer(typeof(T)).Serialize(data, value);
    return Results.Bytes(data.ToArray(), "application/xml");
}
