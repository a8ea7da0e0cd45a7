// Stand-in for the update server and its mirrors, not the real server: serves one folder as static
// files (HTTP Range included) on 127.0.0.1.
// usage: dotnet run --project stubs/UpdateServer [-- <folder> [port]]   (defaults: site 5080, beside this file)
using Microsoft.Extensions.FileProviders;

var root = Path.GetFullPath(args.Length > 0 ? args[0] : "site");
var app = WebApplication.Create();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(root), ServeUnknownFileTypes = true });
app.Run($"http://127.0.0.1:{(args.Length > 1 ? args[1] : "5080")}");
