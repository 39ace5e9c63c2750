// Stand-in for the web support console (http://127.0.0.1:5080) and its update service (https://localhost:5443),
// which can't be had here. The update service signs its manifest with the staging key, as UpdateManifestSecurity reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

var app = WebApplication.CreateBuilder(args).Build();
var update = app.Configuration.GetSection("Update");
var version = update["Version"]!;
var installer = Path.Combine(app.Environment.ContentRootPath, update["InstallerPath"]!);

app.UseDefaultFiles();
app.UseStaticFiles();

app.MapGet("/technician-updates/latest.json", (HttpRequest request) =>
{
    var payload = new Dictionary<string, object?>
    {
        ["version"] = version,
        ["releaseNotes"] = update["ReleaseNotes"],
        ["mandatory"] = update.GetValue<bool>("Mandatory")
    };
    if (File.Exists(installer))
    {
        using var package = File.OpenRead(installer);
        payload["downloadUrl"] = $"{request.Scheme}://{request.Host}/downloads/WelvaTia-Tecnico-{version}-Setup.exe";
        payload["sha256"] = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
    }

    var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
    using var key = ECDsa.Create();
    key.ImportFromPem(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, update["SigningKeyPath"]!)));
    return Results.Json(new
    {
        keyId = update["SigningKeyId"],
        payload = Convert.ToBase64String(bytes),
        signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256))
    });
}).RequireHost("*:5443");

app.MapGet("/downloads/WelvaTia-Tecnico-{requested}-Setup.exe", (string requested) =>
    requested == version && File.Exists(installer)
        ? Results.File(installer, "application/octet-stream")
        : Results.NotFound()).RequireHost("*:5443");

app.Run();
