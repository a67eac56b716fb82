// Stand-in for the slideshow web service, for tests and tries on this machine: serves the routes
// that the player's SlideshowClient calls from data.json, and puts media/ into blob storage.
// Its licence check refuses every guid.
using System.Text.Json;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using slideshow.dto;

var builder = WebApplication.CreateBuilder(args);
// The client reads with System.Text.Json's defaults, so property names stay as they are.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "data.json")))!;

var storage = CloudStorageAccount.Parse(app.Configuration["StorageConnectionString"] ?? "UseDevelopmentStorage=true");
var container = storage.CreateCloudBlobClient().GetContainerReference("slides");
await container.CreateIfNotExistsAsync();
foreach (var file in Directory.GetFiles(Path.Combine(app.Environment.ContentRootPath, "media")))
{
    await container.GetBlockBlobReference(Path.GetFileName(file)).UploadFromFileAsync(file);
}

app.MapGet("/Account/CheckCustomerGuid", (string? customerGuid) => Results.Unauthorized());

app.MapGet("/api/SASToken", (string? customerGuid) =>
{
    if (!data.Slideshows.Any(s => s.CustomerGuid == customerGuid))
    {
        return Results.NotFound();
    }

    var validThrough = DateTimeOffset.UtcNow.AddHours(1);
    var sas = container.GetSharedAccessSignature(new SharedAccessBlobPolicy
    {
        Permissions = SharedAccessBlobPermissions.Read,
        SharedAccessExpiryTime = validThrough
    });
    return Results.Ok(new SASToken
    {
        Token = container.Uri + sas,
        Container = container.Name,
        ContainerToken = sas,
        ValidThrough = validThrough
    });
});

app.MapGet("/Slideshow/CurrentSlideshowId", (string? customerGuid, int id, DateTimeOffset lastCheck) =>
{
    var show = data.Slideshows.FirstOrDefault(s => s.CustomerGuid == customerGuid && s.IsActive);
    return Results.Ok(show != null && (show.Id != id || show.UpdatedAt > lastCheck) ? show.Id : 0);
});

app.MapGet("/Slideshow/SlideshowById", (string? customerGuid, int id) =>
{
    var show = data.Slideshows.FirstOrDefault(s => s.CustomerGuid == customerGuid && s.Id == id);
    return show != null ? Results.Ok(show) : Results.NotFound($"No slideshow {id} for this customer");
});

app.MapGet("/Slide/SlidesBySlideshowId", (int id) =>
    Results.Ok(data.Slides.Where(s => s.SlideshowId == id).OrderBy(s => s.Order)));

app.MapGet("/Bustime/CurrentBustimes", (string? customerGuid) =>
    Results.Ok(data.Bustimes.Where(b => b.CustomerGuid == customerGuid).OrderBy(b => b.Departure)));

app.Run();

record StubData(List<Slideshow> Slideshows, List<Slide> Slides, List<Bustime> Bustimes);
