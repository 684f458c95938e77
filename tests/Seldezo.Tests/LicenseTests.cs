// La licencia Plinto (issue 4) a través del puente: el sustituto del servidor (stubs/Licencias),
// el servidor caído, la baja, las rutas bloqueadas y un pase que Plinto no firmó.
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorviNix;

namespace Seldezo.Tests;

/// <summary>
/// Shares the Bridge fixture; xUnit makes a new instance of this class for each test, so Dispose
/// runs after every test.
/// </summary>
[Collection("revit")]
public class LicenseTests : IDisposable
{
    readonly Bridge b;
    static string Config => Path.Combine(Bridge.AppData, "config.json");
    /// <summary>
    /// config.json as it was when the test began; null means none existed, and Dispose then deletes
    /// any config that the test wrote.
    /// </summary>
    readonly string _saved = File.Exists(Config) ? File.ReadAllText(Config) : null;
    /// <summary>
    /// Processes and listeners that this test started; Dispose kills a process before it disposes
    /// of it.
    /// </summary>
    readonly List<IDisposable> _own = new();
    public LicenseTests(Bridge b) { this.b = b; }

    public void Dispose()
    {
        foreach (var d in _own) { if (d is Process p) p.Kill(); d.Dispose(); }
        if (_saved != null) File.WriteAllText(Config, _saved); else if (File.Exists(Config)) File.Delete(Config);
    }

    /// <summary>
    /// Port 0 lets the system choose a free port, which is released at once, so a config that
    /// points only at it reaches no server.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    /// <summary>
    /// Overwrites the whole config.json with only the licencias address, so the bridge sends its
    /// license requests to this port.
    /// </summary>
    static string Use(int port) { Directory.CreateDirectory(Bridge.AppData); File.WriteAllText(Config, $"{{\"licencias\":\"http://127.0.0.1:{port}\"}}"); return $"http://127.0.0.1:{port}"; }
    static JsonElement PostTo(string url, object body) => JsonDocument.Parse(new HttpClient().PostAsync(url,
        new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result).RootElement;
    /// <summary>
    /// The license status must be not valid, with key present as a JSON null.
    /// </summary>
    static void NotValid() { var s = Bridge.Get("/api/license"); Assert.False(s.GetProperty("valid").GetBoolean()); Assert.Equal(JsonValueKind.Null, s.GetProperty("key").ValueKind); }

    // El sustituto del servidor como proceso aparte, en un puerto libre; espera a que conteste.
    string StartStandIn()
    {
        int port = FreePort();
        // Runs Licencias.dll with the port as its only argument, with its standard output
        // redirected away from the console.
        var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Licencias.dll")}\" {port}") { RedirectStandardOutput = true });
        _own.Add(p);
        for (int i = 0; ; i++)
            try { PostTo($"http://127.0.0.1:{port}/v1/trial", new { }); return Use(port); }
            catch when (i < 100) { Thread.Sleep(100); }
    }

    [Fact]
    public void Status_is_enabled_not_valid_and_without_key()
    {
        var s = Bridge.Get("/api/license");
        Assert.True(s.GetProperty("ok").GetBoolean());
        Assert.True(s.GetProperty("enabled").GetBoolean());
        NotValid();
    }

    [Fact]
    public void Trial_and_activate_bring_back_the_servers_refusal()
    {
        var url = StartStandIn();
        foreach (var (route, body) in new (string, object)[] { ("trial", new { email = "ana@ejemplo.mx" }), ("activate", new { key = "ABCDE-FGHIJ-KLMNO" }) })
        {
            var said = PostTo(url + "/v1/" + route, body);   // lo que el servidor contesta por su cuenta
            var r = Bridge.Post("/api/license/" + route, body);
            Assert.False(r.GetProperty("ok").GetBoolean());
            // The bridge passes on the server's code and error text unchanged.
            Assert.Equal(said.GetProperty("code").GetString(), r.GetProperty("code").GetString());
            Assert.Equal(said.GetProperty("error").GetString(), r.GetProperty("error").GetString());
            Assert.False(r.GetProperty("valid").GetBoolean());
            NotValid();
        }
    }

    [Fact]
    public void Trial_and_activate_answer_offline_without_a_server()
    {
        // Nothing listens on this port, so each license request fails to connect and the bridge
        // answers with the code offline.
        Use(FreePort());
        foreach (var (route, body) in new (string, object)[] { ("trial", new { email = "ana@ejemplo.mx" }), ("activate", new { key = "ABCDE-FGHIJ-KLMNO" }) })
        {
            var r = Bridge.Post("/api/license/" + route, body);
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.Equal("offline", r.GetProperty("code").GetString());
            NotValid();
        }
    }

    [Fact]
    public void Deactivate_drops_the_pass_and_the_last_error()
    {
        Use(FreePort());
        // The offline trial leaves a last error in the status, which deactivate must then clear.
        Assert.True(Bridge.Post("/api/license/trial", new { email = "ana@ejemplo.mx" }).TryGetProperty("error", out _));
        var r = Bridge.Post("/api/license/deactivate", "");
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.False(r.TryGetProperty("error", out _));
        NotValid();
    }

    [Fact]
    public void Gated_routes_answer_blocked_and_do_nothing()
    {
        b.Fresh();
        var c1 = b.ByMark("C1").UniqueId;
        var plan = new { columns = new[] { new { uid = c1, tag = "C1", sets = new[] { new { mark = "V1", dia = 16, pts = new[] { new[] { 0, 0, 5 }, new[] { 0, 0, 295 } } } } } } };
        // Each gated route must answer the exact text of License.Blocked(); apply gets a complete
        // plan, so only the gate stands between it and new rebar.
        foreach (var route in new[] { "/api/apply", "/api/views", "/api/preview", "/api/dwg", "/api/etabs/build" })
            Assert.Equal(License.Blocked(), Bridge.Post(route, route == "/api/apply" ? plan : new { }).GetRawText());
        Assert.Empty(b.On(() => Extract.SeldezoRebars(b.Doc.GetElement(c1))));
    }

    [Fact]
    public void A_pass_not_signed_by_plinto_is_refused()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Every field but the signature is valid: this machine's id, issued now, expiring in 30
        // days of 86400 s each, with renewal due in 7 days.
        var pass = new License.Pass { V = 1, Lic = "L1", Plan = "pro", Seats = 1, Email = "ana@ejemplo.mx", Mid = License.Machine, Iat = now, Exp = now + 86400 * 30, Ren = now + 86400 * 7, Paid = now + 86400 * 30 };
        static string B64u(byte[] d) => Convert.ToBase64String(d).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);   // la llave de la prueba, no la de Plinto
        // The token is the base64url of the JSON pass, a dot, and the base64url of an ECDSA P-256
        // SHA-256 signature over the payload text; B64u drops the padding and swaps + and / for -
        // and _.
        var payload = B64u(JsonSerializer.SerializeToUtf8Bytes(pass, Json.Opt));
        var token = payload + "." + B64u(key.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256));

        int port = FreePort();
        // A local server that answers every request with ok true and this token.
        var http = new HttpListener(); http.Prefixes.Add($"http://127.0.0.1:{port}/"); http.Start();
        _own.Add(http);
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ok = true, token }));
                ctx.Response.ContentType = "application/json"; ctx.Response.OutputStream.Write(data); ctx.Response.Close();
            }
        });
        Use(port);
        // Confirms that the local server really hands out the token before the bridge is asked.
        Assert.Equal(token, PostTo($"http://127.0.0.1:{port}/v1/activate", new { }).GetProperty("token").GetString());
        foreach (var (route, body) in new (string, object)[] { ("activate", new { key = "ABCDE-FGHIJ-KLMNO" }), ("trial", new { email = pass.Email }) })
        {
            var r = Bridge.Post("/api/license/" + route, body);
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.False(r.GetProperty("valid").GetBoolean());
            NotValid();
        }
        // After both refusals the gate still blocks apply, so the foreign pass did not count as
        // valid.
        Assert.Equal(License.Blocked(), Bridge.Post("/api/apply", new { }).GetRawText());
    }
}
