// Stand-in for the product's install-report and version-check server, for local runs and tests.
// It listens on 127.0.0.1 only.
//
//   dotnet run --project stubs/ReportServer -- <port> <min_version> <latest_version> <download_url> <report_log>
//
//   POST .../install        appends the request body as one line to <report_log>, answers {"ok":true}
//   GET  .../check?version=  answers ok, min_version, latest_version, download_url and an action:
//                            "upgrade" below the minimum, "update" below the latest, else "none"
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length < 5)
{
    Console.Error.WriteLine("usage: ReportServer <port> <min_version> <latest_version> <download_url> <report_log>");
    return 2;
}
int port = int.Parse(args[0]);
string min = args[1], latest = args[2], url = args[3], logPath = args[4];

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}/  (min {min}, latest {latest})");

while (true)
{
    var ctx = listener.GetContext();
    string path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
    object answer;
    int status = 200;
    if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/install"))
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        string body = reader.ReadToEnd().Replace("\r", " ").Replace("\n", " ");
        File.AppendAllText(logPath, body + Environment.NewLine);
        answer = new { ok = true };
    }
    else if (path.EndsWith("/check"))
    {
        string version = ctx.Request.QueryString["version"] ?? "";
        string action = Below(version, min) ? "upgrade" : Below(version, latest) ? "update" : "none";
        answer = new { ok = true, action, min_version = min, latest_version = latest, download_url = url };
    }
    else
    {
        status = 404;
        answer = new { ok = false };
    }
    Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} -> {status}");
    byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

// Numeric per-segment comparison; a leading "v" and a "-suffix" are ignored, an unreadable version is never below.
static bool Below(string version, string than)
{
    static int[]? Parse(string s)
    {
        s = s.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        var parts = s.Split('.');
        var nums = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], out nums[i])) return null;
        return nums;
    }
    int[]? a = Parse(version), b = Parse(than);
    if (a == null || b == null) return false;
    for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
    {
        int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
        if (x != y) return x < y;
    }
    return false;
}
