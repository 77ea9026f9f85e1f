// DeviceStub: a plain stand-in for the cameras, NVRs and AI boxes that DeviceManager manages.
// It is not a device. It answers the HTTP paths that DeviceManager calls, for all three kinds at
// once, on one loopback address, keeps what it is sent in memory and prints each action it takes.
// Its licence validation stands in for a licence check and always refuses.
//   dotnet run --project stubs/DeviceStub -- <ip> <port> <id> <password>
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public class DeviceStub : IDisposable
{
    const string REALM = "DeviceStub";
    static readonly string[] m_SettingPaths = { "cgi-bin/timesync.cgi", "cgi-bin/network.cgi", "cgi-bin/motionsensor.cgi", "cgi-bin/networkinfo.cgi" };

    readonly string m_strID;
    readonly string m_strPasswd;
    readonly ConcurrentDictionary<string, bool> m_Nonces = new();
    readonly ConcurrentDictionary<string, bool> m_Sessions = new();
    WebApplication m_App;

    /// <summary>Four empty slots at start; a PUT replaces the whole table.</summary>
    public string strLicenseTable = new JsonArray(Enumerable.Range(1, 4).Select(n =>
        (JsonNode)new JsonObject { ["no"] = n, ["name"] = "", ["key"] = "", ["valid"] = false, ["info"] = "" }).ToArray()).ToJsonString();
    /// <summary>The settings by path, as PUT stores them.</summary>
    public ConcurrentDictionary<string, string> Settings = new();
    /// <summary>The last uploaded file.</summary>
    public string strFileName;
    public byte[] byFile;
    /// <summary>Every action taken, as printed.</summary>
    public ConcurrentQueue<string> Actions = new();

    public static void Main(string[] args)
    {
        DeviceStub stub = new DeviceStub(args[2], args[3]);
        Console.WriteLine("DeviceStub listening on " + stub.Start(args[0], int.Parse(args[1])) + "; Ctrl+C stops it.");
        stub.m_App.WaitForShutdown();
    }

    public DeviceStub(string strID, string strPasswd)
    {
        m_strID = strID;
        m_strPasswd = strPasswd;
    }

    /// <summary>Starts listening; port 0 takes a free one. Returns the address it listens on.</summary>
    public string Start(string strIP, int nPort)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(string.Format("http://{0}:{1}", strIP, nPort));
        m_App = builder.Build();
        m_App.Run(Handle);
        m_App.StartAsync().GetAwaiter().GetResult();
        return m_App.Urls.First();
    }

    public void Dispose()
    {
        m_App?.StopAsync().GetAwaiter().GetResult();
    }

    void Act(string strAction)
    {
        Actions.Enqueue(strAction);
        Console.WriteLine(strAction);
    }

    static async Task Answer(HttpContext ctx, int nStatus, string strBody)
    {
        ctx.Response.StatusCode = nStatus;
        await ctx.Response.WriteAsync(strBody);
    }

    static Task<string> ReadBody(HttpRequest req)
    {
        return new StreamReader(req.Body).ReadToEndAsync();
    }

    static string Md5(string strText)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(strText))).ToLowerInvariant();
    }

    /// <summary>RFC 2617 digest with MD5 and qop=auth, against a nonce this stand-in issued.</summary>
    bool CheckDigest(HttpRequest req)
    {
        string strAuth = req.Headers.Authorization.ToString();
        if (!strAuth.StartsWith("Digest "))
        {
            return false;
        }
        Dictionary<string, string> p = new();
        foreach (Match m in Regex.Matches(strAuth.Substring(7), "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))"))
        {
            p[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        }
        if (p.GetValueOrDefault("username") != m_strID || !m_Nonces.ContainsKey(p.GetValueOrDefault("nonce", "")))
        {
            return false;
        }
        string strHA1 = Md5(m_strID + ":" + REALM + ":" + m_strPasswd);
        string strHA2 = Md5(req.Method + ":" + p.GetValueOrDefault("uri"));
        return p.GetValueOrDefault("response") == Md5(string.Join(":", strHA1, p["nonce"], p.GetValueOrDefault("nc"), p.GetValueOrDefault("cnonce"), p.GetValueOrDefault("qop"), strHA2));
    }

    async Task Handle(HttpContext ctx)
    {
        HttpRequest req = ctx.Request;
        string strPath = req.Path.Value.TrimStart('/');

        if (strPath == "cgi-bin/login.cgi" || strPath == "nvr/login")
        {
            JsonNode login = JsonNode.Parse(await ReadBody(req))?["login"];
            if ((string)login?["userid"] != m_strID || (string)login?["passwd"] != m_strPasswd)
            {
                Act("login refused " + strPath);
                await Answer(ctx, 401, "login refused");
                return;
            }
            string strSession = Guid.NewGuid().ToString("N");
            m_Sessions[strSession] = true;
            Act("login " + strPath);
            await Answer(ctx, 200, new JsonObject { ["sessionid"] = strSession }.ToJsonString());
            return;
        }

        if (!CheckDigest(req))
        {
            string strNonce = Guid.NewGuid().ToString("N");
            m_Nonces[strNonce] = true;
            ctx.Response.Headers.WWWAuthenticate = string.Format("Digest realm=\"{0}\", qop=\"auth\", nonce=\"{1}\", algorithm=MD5", REALM, strNonce);
            await Answer(ctx, 401, "digest authentication required");
            return;
        }

        bool bSettingPath = m_SettingPaths.Contains(strPath);
        if ((bSettingPath || strPath == "cgi-bin/systemdata.cgi" || strPath.StartsWith("nvr/system/"))
            && !m_Sessions.ContainsKey(req.Cookies["ISESSIONID"] ?? ""))
        {
            await Answer(ctx, 401, "no session");
            return;
        }

        switch (req.Method + " " + strPath)
        {
            case "GET api/license":
                await Answer(ctx, 200, strLicenseTable);
                return;
            case "PUT api/license":
                strLicenseTable = JsonNode.Parse(await ReadBody(req)).AsArray().ToJsonString();
                Act("licence table replaced");
                return;
            case "POST api/license/validate":
                JsonNode key = JsonNode.Parse(await ReadBody(req))["key"];
                Act("licence validation refused " + key);
                await Answer(ctx, 200, "{\"valid\": false}");
                return;
            case "POST api/system/factorydefault":
                JsonNode option = JsonNode.Parse(await ReadBody(req));
                Act(string.Format("factory default {0} keep_network_db={1} keep_log={2}", strPath, option["keep_network_db"], option["keep_log"]));
                return;
            case "GET cgi-bin/factorydefault.cgi":
            case "POST nvr/system/factorydefault":
                Act("factory default " + strPath);
                return;
            case "GET api/system/reboot":
            case "GET cgi-bin/reboot.cgi":
            case "POST nvr/system/reboot":
                Act("reboot " + strPath);
                return;
            case "POST api/system/systemdb":
            case "POST cgi-bin/systemdata.cgi":
            case "POST nvr/system/systemdb":
                IFormFile file = (await req.ReadFormAsync()).Files["file"];
                MemoryStream stream = new MemoryStream();
                await file.CopyToAsync(stream);
                strFileName = file.FileName;
                byFile = stream.ToArray();
                Act(string.Format("system db {0} {1} ({2} bytes)", strPath, strFileName, byFile.Length));
                return;
        }

        if (bSettingPath && req.Method == "PUT")
        {
            Settings[strPath] = await ReadBody(req);
            Act("setting " + strPath + " = " + Settings[strPath]);
        }
        else if (bSettingPath && req.Method == "GET")
        {
            await Answer(ctx, 200, Settings.GetValueOrDefault(strPath, "{}"));
        }
        else
        {
            await Answer(ctx, 404, "no such path");
        }
    }
}
