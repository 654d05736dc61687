// Stand-in for the update server (AppUpdater), http on port 18085: GET /<path> answers the file
// <dataDir>/updates/<path>, so the manifest is http://127.0.0.1:18085/update.json (the
// Settings.UpdateManifestUrl) and its relative "url" names a zip beside it; anything else is 404.
// The query string the updater adds to defeat caches is ignored.
using System.Net;

static class UpdateStandIn
{
    public static void Start(string dataDir)
    {
        var folder = Path.Combine(dataDir, "updates");
        Directory.CreateDirectory(folder);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:18085/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                var file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'))));
                if (file.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
                Console.WriteLine($"updates: {context.Request.Url.AbsolutePath} {context.Response.StatusCode}");
            }
        }) { IsBackground = true }.Start();
    }
}
