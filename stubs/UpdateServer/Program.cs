// 替身：代替程序的升级后端，只提供 /api/app/latest 与升级包下载。
// 用法：dotnet run --project stubs/UpdateServer -- <升级包.zip> <版本号> [说明] --urls http://127.0.0.1:5080
using System.Security.Cryptography;

var named = Array.FindIndex(args, a => a.StartsWith("--"));
var given = named < 0 ? args : args[..named];
var zip = Path.GetFullPath(given[0]);
var version = given[1];
var notes = given.Length > 2 ? given[2] : string.Empty;
var app = WebApplication.Create(args[given.Length..]);

app.MapGet("/api/app/latest", () =>
{
    var bytes = File.ReadAllBytes(zip);
    return Results.Json(new
    {
        code = 200,
        data = new
        {
            version,
            notes,
            sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
            size = bytes.LongLength,
            downloadUrl = "/api/app/package",
            releasedAt = File.GetLastWriteTime(zip).ToString("yyyy-MM-dd HH:mm:ss"),
        },
    });
});
app.MapGet("/api/app/package", () => Results.File(zip, "application/zip"));

app.Run();
