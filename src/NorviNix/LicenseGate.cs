/*
 * Keeps a signed license pass for this machine: it loads the stored token from a JSON file under
 * the user's application-data folder, verifies its ECDSA signature against the embedded public
 * key, and accepts it only if its machine field equals the hashed fingerprint from Machine. Trial,
 * Activate and RefreshIfDue post JSON to the license server, and Took stores a returned token only
 * after the same verification, then writes it back to disk. All shared fields are read and written
 * under Lock, and Load reads the file at most once per process. Network failures become an
 * "offline" result or are ignored during refresh, so an accepted pass stays valid until its Exp
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorviNix;

/// <summary>
/// Licencia Plinto. Un pase firmado con la llave privada del proveedor, chequeado aquí con la
/// pública de siempre: no hay validación viva por sesión, sólo refrescos en ventana.
/// </summary>
public static class License
{
    /// <summary>
    /// La pública del par de Plinto. Va fija en el código: no se lee del disco ni se
    /// sobreescribe con configuración, porque un bridge capaz de intercambiar la llave
    /// aceptaría un pase firmado con otra privada.
    /// </summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpjNah2sLKIKEGMVLtWWQwGHQPfrIKWx9fvsR3sECo25e7USSABlGTqYeyDCiY3+VF4GN+hRNGiFG/bvJcit7Nw==";

    /// <summary>
    /// Base URL used whenever config.json is missing, unreadable or lacks a well-formed absolute
    /// "licencias" entry.
    /// </summary>
    public const string DefaultApi = "https://licencias.plinto.example";

    /// <summary>
    /// Payload of a signed token; Exp, Ren and Paid are Unix seconds compared with Now: Exp ends
    /// validity, Ren is when RefreshIfDue starts contacting the server, and a Paid time in the past
    /// on a non-trial pass shows as grace in Status.
    /// </summary>
    public class Pass
    {
        public int V { get; set; }
        public string Lic { get; set; }
        public string Plan { get; set; }
        public int Seats { get; set; }
        public string Email { get; set; }
        public string Mid { get; set; }
        public long Iat { get; set; }
        public long Exp { get; set; }
        public long Ren { get; set; }
        public long Paid { get; set; }
        public bool Trial { get; set; }
    }

    /// <summary>
    /// Only the raw token and the typed key are persisted, never the decoded pass, so every load
    /// re-runs the signature and machine check.
    /// </summary>
    class Stored { public string Token { get; set; } public string Key { get; set; } }

    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Seldezo");
    static string File_ => Path.Combine(Dir, "licencia.json");
    static readonly object Lock = new();
    static Pass _pass;
    /// <summary>
    /// _last holds the latest server or network error text, which Status reports as "error" until a
    /// successful Took or Deactivate clears it.
    /// </summary>
    static string _token, _key, _last;
    static bool _loaded;

    static HttpClient MakeHttp()
    {
        // A request that exceeds 20 seconds throws, and the callers' catch turns it into an
        // offline result.
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("Plinto/0.1.0");
        return h;
    }
    static readonly HttpClient Http = MakeHttp();

    /// <summary>¿Se comprueba la licencia? Sólo si hay llave pública.</summary>
    public static bool Enabled => !string.IsNullOrEmpty(PublicKey);

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Re-read on every request, so editing config.json takes effect without a restart; trailing
    /// slashes are trimmed so that Api + "/v1/trial" has exactly one slash.
    /// </summary>
    static string Api
    {
        get
        {
            try
            {
                var cfg = Path.Combine(Dir, "config.json");
                if (File.Exists(cfg))
                {
                    var c = Json.Read<Dictionary<string, string>>(File.ReadAllText(cfg));
                    if (c != null && c.TryGetValue("licencias", out var u) && Uri.IsWellFormedUriString(u, UriKind.Absolute))
                        return u.TrimEnd('/');
                }
            }
            catch { }
            return DefaultApi;
        }
    }

    /// <summary>Huella de ESTA máquina. El servidor guarda la del alta y limita por ella.</summary>
    public static string Machine
    {
        // The value must stay stable across runs, because a stored pass whose Mid differs is
        // rejected by Check.
        get
        {
            string guid = null;
            try
            {
                using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                guid = k?.GetValue("MachineGuid") as string;
            }
            catch { }
            // Without a readable MachineGuid the fingerprint falls back to machine name plus user
            // name, so it can then change with the logged-in user.
            if (string.IsNullOrEmpty(guid)) guid = Environment.MachineName + "|" + Environment.UserName;
            using var sha = SHA256.Create();
            // The SHA-256 digest of a fixed prefix plus the id is rendered as 64 lowercase hex
            // characters.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("plinto|" + guid))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Decodes base64url: a 22-character input has remainder 2 and gets "==" appended; remainder 1
    /// is left as is and makes FromBase64String throw, which Check catches.
    /// </summary>
    static byte[] B64u(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// A token is "payload.signature", both base64url; the signature covers the ASCII bytes of the
    /// encoded payload text, not the decoded JSON. Any failure (part count, signature, JSON, Mid
    /// mismatch) yields null, and expiry is left to Valid.
    /// </summary>
    static Pass Check(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var parts = token.Split('.');
        if (parts.Length != 2) return null;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ec.VerifyData(Encoding.ASCII.GetBytes(parts[0]), B64u(parts[1]), HashAlgorithmName.SHA256))
                return null;
            var p = JsonSerializer.Deserialize<Pass>(B64u(parts[0]), Json.Opt);
            if (p == null || p.Mid != Machine) return null;   // pasada en otra máquina: no vale
            return p;
        }
        catch { return null; }
    }

    static void Load()
    {
        // The flag is set before reading, so a missing or corrupt file is not retried; later state
        // only comes from Took or Deactivate.
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(File_)) return;
            var s = Json.Read<Stored>(File.ReadAllText(File_));
            _key = s?.Key;
            _token = s?.Token;
            _pass = Check(_token);
        }
        catch { }
    }

    /// <summary>
    /// Write errors are swallowed, so the in-memory state can differ from the file until the next
    /// successful Save.
    /// </summary>
    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(File_, Json.Write(new Stored { Token = _token, Key = _key }));
        }
        catch { }
    }

    /// <summary>¿Hay un pase válido para ESTA máquina ahora mismo?</summary>
    public static bool Valid
    {
        get
        {
            // With no public key the gate is always open; otherwise a verified pass with Exp
            // strictly after now is required.
            if (!Enabled) return true;
            lock (Lock) { Load(); return _pass != null && _pass.Exp > Now; }
        }
    }

    public static Dictionary<string, object> Status()
    {
        lock (Lock)
        {
            Load();
            var o = new Dictionary<string, object>
            {
                ["ok"] = true, ["enabled"] = Enabled, ["valid"] = Valid, ["key"] = Mask(_key),
            };
            if (_pass != null)
            {
                o["plan"] = _pass.Plan;
                o["email"] = _pass.Email;
                o["trial"] = _pass.Trial;
                o["exp"] = _pass.Exp;
                o["paid"] = _pass.Paid;
                // Remaining days round up: Exp - Now = 90000 s gives 1.04, so 2; an expired pass
                // clamps to 0.
                o["days"] = Math.Max(0, (int)Math.Ceiling((_pass.Exp - Now) / 86400.0));
                o["grace"] = !_pass.Trial && _pass.Paid < Now;
            }
            if (_last != null) o["error"] = _last;
            return o;
        }
    }

    /// <summary>
    /// Keys shorter than 8 characters come back unmasked; "ABCDE12345WXYZ" becomes
    /// "ABCDE····-WXYZ".
    /// </summary>
    static string Mask(string k) => string.IsNullOrEmpty(k) || k.Length < 8 ? k : k[..5] + "····-" + k[^4..];

    /// <summary>
    /// The body is read whatever the HTTP status; top-level strings and booleans keep their type,
    /// any other value becomes its JSON text. A non-object root throws into the caller's catch.
    /// </summary>
    static async Task<Dictionary<string, object>> Post(string path, Dictionary<string, object> body)
    {
        var res = await Http.PostAsync(
            Api + path,
            new StringContent(Json.Write(body), Encoding.UTF8, "application/json"));
        var raw = await res.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(raw);
        var d = new Dictionary<string, object>();
        foreach (var p in doc.RootElement.EnumerateObject())
            d[p.Name] = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString(),
                JsonValueKind.True => (object)true,
                JsonValueKind.False => false,
                _ => p.Value.ToString(),
            };
        return d;
    }

    /// <summary>
    /// Accepts only "ok": true with a token that verifies for this machine. A given key replaces
    /// the stored one, a null key on a trial pass clears it, and a null key otherwise keeps it, as
    /// on refresh. On rejection the previous pass stays and "code" is copied from the response.
    /// </summary>
    static Dictionary<string, object> Took(Dictionary<string, object> r, string key)
    {
        lock (Lock)
        {
            if (r.TryGetValue("ok", out var o) && o is bool b && b
                && r.TryGetValue("token", out var t) && Check(t as string) is { } p)
            {
                _token = (string)t;
                _pass = p;
                _last = null;
                if (key != null) _key = key;          // clave real, escrita por el cliente
                else if (p.Trial) _key = null;        // prueba gratis
                Save();
                return Status();
            }
            _last = r.TryGetValue("error", out var e) ? e as string : "No se pudo activar.";
            var o2 = Status();
            o2["ok"] = false;
            o2["code"] = r.TryGetValue("code", out var c) ? c : "";
            return o2;
        }
    }

    static Dictionary<string, object> Offline(Exception ex)
    {
        lock (Lock)
        {
            // Only exceptions reach here, so "offline" covers timeouts, connection errors and
            // unparseable replies alike.
            _last = "Sin conexión con el servidor de licencias (" + ex.Message + ").";
            var o = Status();
            o["ok"] = false;
            o["code"] = "offline";
            return o;
        }
    }

    /// <summary>Empieza la prueba gratis con el correo dado.</summary>
    public static async Task<Dictionary<string, object>> Trial(string email)
    {
        try
        {
            var r = await Post("/v1/trial", new()
            {
                ["email"] = email ?? "",
                ["machine"] = Machine,
                ["name"] = Environment.MachineName,
            });
            // A null key lets Took drop any stored key, since a trial pass carries none.
            return Took(r, null);
        }
        catch (Exception ex) { return Offline(ex); }
    }

    /// <summary>Activa una clave en esta máquina.</summary>
    public static async Task<Dictionary<string, object>> Activate(string key)
    {
        try
        {
            var r = await Post("/v1/activate", new()
            {
                ["key"] = key ?? "",
                ["machine"] = Machine,
                ["name"] = Environment.MachineName,
            });
            // The server receives the raw key, but the stored copy is trimmed and upper-cased.
            return Took(r, (key ?? "").Trim().ToUpperInvariant());
        }
        catch (Exception ex) { return Offline(ex); }
    }

    /// <summary>De baja el asiento: libera la plaza y suelta el pase de este equipo.</summary>
    public static async Task<Dictionary<string, object>> Deactivate()
    {
        string k;
        // The key is copied under the lock and the request is sent outside it, so waiting on the
        // network never holds Lock.
        lock (Lock) { Load(); k = _key; }
        try
        {
            // With no stored key, as on a trial, nothing is sent and only the local pass is
            // cleared; the server's reply is ignored, and only an exception keeps the pass.
            if (!string.IsNullOrEmpty(k))
                await Post("/v1/deactivate", new() { ["key"] = k, ["machine"] = Machine });
        }
        catch (Exception ex) { return Offline(ex); }
        lock (Lock)
        {
            _token = null; _pass = null; _key = null; _last = null;
            Save();
            return Status();
        }
    }

    /// <summary>
    /// Intenta renovar el pase cuando toca. No caduca el pase durante un corte: si el servidor
    /// no responde, se sigue con lo que había, y el vencimiento lo marca un reloj, no un fallo.
    /// </summary>
    public static async Task RefreshIfDue()
    {
        if (!Enabled) return;
        string t;
        lock (Lock)
        {
            Load();
            // Nothing is sent until Now reaches Ren; the token is copied so the post runs without
            // the lock.
            if (_token == null || _pass == null || _pass.Ren > Now) return;
            t = _token;
        }
        try
        {
            var r = await Post("/v1/refresh", new()
            {
                ["token"] = t,
                ["name"] = Environment.MachineName,
            });
            // A successful reply still goes through Took, which re-verifies the token; a rejection
            // records the error but keeps the current pass.
            if (r.TryGetValue("ok", out var o) && o is bool b && b)
                Took(r, null);
            else lock (Lock) { _last = r.TryGetValue("error", out var e) ? e as string : null; }
        }
        catch { }   // sin red no pasa nada: el pase sigue siendo válido hasta su vencimiento
    }

    /// <summary>Respuesta fija que devuelve un verbo de escritura cuando no hay pase.</summary>
    public static string Blocked() => Json.Write(new Dictionary<string, object>
    {
        ["ok"] = false,
        ["license"] = true,
        ["error"] = "Activa Plinto para escribir en Revit: prueba gratis 14 días o escribe tu clave.",
    });
}
