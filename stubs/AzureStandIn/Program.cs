// Stand-in for Azure AD (sign-in), Microsoft Graph and Azure Resource Manager, which can't be
// reached here. An HTTP proxy on 127.0.0.1 tunnels CONNECTs for their three hosts to its own HTTPS
// listener, which signs in the user of a JSON directory file and answers Graph and ARM from it.
// Usage: AzureStandIn <directory.json> [--ProxyPort=8888] [--CertPath=azure-standin.pem]
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var hosts = new[] { "login.microsoftonline.com", "graph.microsoft.com", "management.azure.com" };
var directory = JsonNode.Parse(File.ReadAllText(args[0]))!;
var user = directory["user"]!;
var builder = WebApplication.CreateBuilder(args[1..]);
int proxyPort = builder.Configuration.GetValue("ProxyPort", 8888);
string certPath = builder.Configuration.GetValue("CertPath", "azure-standin.pem")!;

// A self-signed certificate for the three hosts, written as PEM for the app's SSL_CERT_FILE.
var certificateRequest = new CertificateRequest("CN=Azure stand-in", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
foreach (var host in hosts) names.AddDnsName(host);
certificateRequest.CertificateExtensions.Add(names.Build());
var certificate = certificateRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(certPath, certificate.ExportCertificatePem());

var signingKey = new RsaSecurityKey(RSA.Create(2048)) { KeyId = "stand-in" };
var tokenHandler = new JsonWebTokenHandler();
var codes = new ConcurrentDictionary<string, SignIn>();
var refreshTokens = new ConcurrentDictionary<string, SignIn>();

builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Host.Host}{context.Request.Path} {context.Response.StatusCode}");
});
app.Run(async context =>
{
    string path = Regex.Replace(context.Request.Path.Value ?? "", "/+", "/").TrimEnd('/');
    IResult result = context.Request.Host.Host switch
    {
        "login.microsoftonline.com" => await Login(context, path),
        "graph.microsoft.com" => await Graph(context, path),
        _ => await Arm(context, path),
    };
    await result.ExecuteAsync(context);
});
await app.StartAsync();
int tlsPort = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;

var proxy = new TcpListener(IPAddress.Loopback, proxyPort);
proxy.Start();
Console.WriteLine($"Proxy on 127.0.0.1:{proxyPort}, certificate in {certPath}");
_ = Task.Run(async () =>
{
    while (true) _ = Tunnel(await proxy.AcceptTcpClientAsync());
});
await app.WaitForShutdownAsync();

// Joins a CONNECT to one of the three hosts on 443 to the HTTPS listener; refuses anything else.
async Task Tunnel(TcpClient client)
{
    using (client)
    {
        var stream = client.GetStream();
        var head = new StringBuilder();
        var octet = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(octet) == 1) head.Append((char)octet[0]);
        var requestLine = head.ToString().Split(' ');
        if (requestLine.Length < 2 || requestLine[0] != "CONNECT" || !hosts.Any(host => requestLine[1].Equals(host + ":443", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine($"{requestLine[0]} {(requestLine.Length > 1 ? requestLine[1] : "")} 403");
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"));
            return;
        }
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
        using var upstream = new TcpClient();
        await upstream.ConnectAsync(IPAddress.Loopback, tlsPort);
        var listener = upstream.GetStream();
        await Task.WhenAny(stream.CopyToAsync(listener), listener.CopyToAsync(stream));
    }
}

// Azure AD v2 for any tenant in the path; authorize signs in the directory's user at once.
async Task<IResult> Login(HttpContext context, string path)
{
    var match = Regex.Match(path, "^/([^/]+)/(v2.0/.well-known/openid-configuration|discovery/v2.0/keys|oauth2/v2.0/authorize|oauth2/v2.0/token|oauth2/v2.0/logout)$", RegexOptions.IgnoreCase);
    if (!match.Success) return Results.NotFound();
    string tenant = match.Groups[1].Value;
    string authority = "https://login.microsoftonline.com/" + tenant;
    var query = context.Request.Query;
    switch (match.Groups[2].Value.ToLowerInvariant())
    {
        case "v2.0/.well-known/openid-configuration":
            return Results.Json(new
            {
                issuer = authority + "/v2.0",
                authorization_endpoint = authority + "/oauth2/v2.0/authorize",
                token_endpoint = authority + "/oauth2/v2.0/token",
                end_session_endpoint = authority + "/oauth2/v2.0/logout",
                jwks_uri = authority + "/discovery/v2.0/keys",
                response_modes_supported = new[] { "query", "fragment", "form_post" },
                response_types_supported = new[] { "code", "id_token", "code id_token" },
                subject_types_supported = new[] { "pairwise" },
                id_token_signing_alg_values_supported = new[] { "RS256" },
                scopes_supported = new[] { "openid", "profile", "email", "offline_access" },
            });
        case "discovery/v2.0/keys":
            var key = signingKey.Rsa.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", kid = signingKey.KeyId, n = Base64UrlEncoder.Encode(key.Modulus), e = Base64UrlEncoder.Encode(key.Exponent) } } });
        case "oauth2/v2.0/authorize":
            // Any client_id and redirect_uri are accepted and no sign-in page is shown here; Azure
            // AD shows its sign-in and rejects a redirect URI not registered for the app.
            var signIn = new SignIn(tenant, query["client_id"].ToString(), query["nonce"].ToString());
            string code = Guid.NewGuid().ToString("N");
            codes[code] = signIn;
            var fields = new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] };
            if (query["response_type"].ToString().Contains("id_token")) fields["id_token"] = IdToken(signIn);
            string redirectUri = query["redirect_uri"].ToString();
            if (query["response_mode"] != "form_post") return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, fields));
            var inputs = string.Concat(fields.Select(field => $"<input type=\"hidden\" name=\"{field.Key}\" value=\"{WebUtility.HtmlEncode(field.Value)}\" />"));
            return Results.Content($"<!DOCTYPE html><html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"{WebUtility.HtmlEncode(redirectUri)}\">{inputs}</form></body></html>", "text/html");
        case "oauth2/v2.0/token":
            var form = await context.Request.ReadFormAsync();
            string grant = form["grant_type"].ToString(), scope = form["scope"].ToString();
            SignIn? signedIn = null;
            // A code is not checked against the client_id, redirect_uri or a client secret here,
            // unlike Azure AD.
            if (grant == "authorization_code" && !codes.TryRemove(form["code"].ToString(), out signedIn)
                || grant == "refresh_token" && !refreshTokens.TryGetValue(form["refresh_token"].ToString(), out signedIn)
                || grant != "client_credentials" && signedIn == null)
            {
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            }
            var answer = new Dictionary<string, object>
            {
                ["token_type"] = "Bearer",
                ["scope"] = scope,
                ["expires_in"] = 3600,
                ["access_token"] = Token(new Dictionary<string, object>
                {
                    ["iss"] = $"https://sts.windows.net/{tenant}/",
                    ["aud"] = Regex.Match(scope, "^https://[^ ]+/").Value is var resource and not "" ? resource : "https://graph.microsoft.com",
                    ["tid"] = tenant,
                    ["oid"] = signedIn == null ? form["client_id"].ToString() : (string)user["id"]!,
                    ["scp"] = scope,
                }),
            };
            if (signedIn != null)
            {
                string refreshToken = Guid.NewGuid().ToString("N");
                refreshTokens[refreshToken] = signedIn with { Nonce = "" };
                answer["refresh_token"] = refreshToken;
                answer["id_token"] = IdToken(signedIn with { Tenant = tenant });
                answer["client_info"] = ClientInfo(tenant);
            }
            return Results.Json(answer);
        default:
            string back = query["post_logout_redirect_uri"].ToString();
            if (back == "") return Results.Content("<!DOCTYPE html><html><body><p>Signed out.</p></body></html>", "text/html");
            return Results.Redirect(query["state"].Count == 0 ? back : QueryHelpers.AddQueryString(back, "state", query["state"].ToString()));
    }
}

// Graph: /v1.0/me for the user whose oid is in the bearer token.
async Task<IResult> Graph(HttpContext context, string path)
{
    string? caller = await Caller(context);
    if (caller == null) return Results.Unauthorized();
    if (context.Request.Method == "GET" && path.Equals("/v1.0/me", StringComparison.OrdinalIgnoreCase) && caller == (string?)user["id"])
    {
        return Results.Json(user);
    }
    return Results.NotFound();
}

// ARM: the directory's subscriptions, application groups, role assignments, session hosts and VMs.
async Task<IResult> Arm(HttpContext context, string path)
{
    if (await Caller(context) == null) return Results.Unauthorized();
    string method = context.Request.Method;
    var match = Regex.Match(path, "^/subscriptions/([^/]+)/providers/Microsoft.DesktopVirtualization/applicationGroups$", RegexOptions.IgnoreCase);
    const string roleAssignments = "/providers/Microsoft.Authorization/roleAssignments";
    // Every subscription in the file is listed for any caller; ARM lists only those the caller has
    // access to.
    if (method == "GET" && Same(path, "/subscriptions")) return List("subscriptions", subscription => true);
    if (method == "GET" && match.Success) return List("applicationGroups", group => Under(group, "/subscriptions/" + match.Groups[1].Value));
    if (method == "GET" && path.EndsWith(roleAssignments, StringComparison.OrdinalIgnoreCase))
    {
        return List("roleAssignments", assignment => Same((string?)assignment["properties"]?["scope"], path[..^roleAssignments.Length]));
    }
    if (method == "GET" && path.EndsWith("/sessionHosts", StringComparison.OrdinalIgnoreCase)) return List("sessionHosts", host => Under(host, path));

    bool start = method == "POST" && path.EndsWith("/start", StringComparison.OrdinalIgnoreCase);
    var vm = directory["virtualMachines"]!.AsArray().FirstOrDefault(machine => Same((string?)machine!["id"], start ? path[..^"/start".Length] : path));
    if (vm == null) return Results.NotFound();
    if (start)
    {
        foreach (var status in vm["properties"]!["instanceView"]!["statuses"]!.AsArray())
        {
            if (((string?)status!["code"])?.StartsWith("PowerState/") != true) continue;
            status["code"] = "PowerState/running";
            status["displayStatus"] = "VM running";
        }
        // The power state flips at once and no Azure-AsyncOperation or Location header is sent; in
        // ARM the start runs as a long-running operation after the 202.
        return Results.StatusCode(202);
    }
    if (method == "PATCH")
    {
        var body = await JsonNode.ParseAsync(context.Request.Body);
        vm["tags"] = body?["tags"]?.DeepClone();
        return Results.Json(vm);
    }
    return method == "GET" ? Results.Json(vm) : Results.NotFound();
}

IResult List(string collection, Func<JsonNode, bool> filter) =>
    Results.Json(new { value = directory[collection]!.AsArray().Where(item => filter(item!)).ToArray() });

bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

bool Under(JsonNode item, string parent) => ((string?)item["id"] ?? "").StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase);

// The oid of a bearer token that this stand-in signed, else null.
async Task<string?> Caller(HttpContext context)
{
    string authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ")) return null;
    // Issuer and audience are not checked, so a token for either service passes at both; Graph and
    // ARM reject a token whose audience is not theirs.
    var validation = await tokenHandler.ValidateTokenAsync(authorization["Bearer ".Length..], new TokenValidationParameters
    {
        IssuerSigningKey = signingKey,
        ValidateIssuer = false,
        ValidateAudience = false,
    });
    return validation.IsValid ? validation.Claims["oid"] as string : null;
}

string Token(Dictionary<string, object> claims) =>
    tokenHandler.CreateToken(new SecurityTokenDescriptor { Claims = claims, SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256) });

string IdToken(SignIn signIn)
{
    var claims = new Dictionary<string, object>
    {
        ["iss"] = $"https://login.microsoftonline.com/{signIn.Tenant}/v2.0",
        ["aud"] = signIn.ClientId,
        ["tid"] = signIn.Tenant,
        ["oid"] = (string)user["id"]!,
        ["sub"] = (string)user["id"]!,
        ["preferred_username"] = (string)user["userPrincipalName"]!,
        ["name"] = (string)user["name"]!,
        ["ver"] = "2.0",
    };
    if (signIn.Nonce != "") claims["nonce"] = signIn.Nonce;
    return Token(claims);
}

string ClientInfo(string tenant) =>
    Base64UrlEncoder.Encode(new JsonObject { ["uid"] = (string)user["id"]!, ["utid"] = tenant }.ToJsonString());

record SignIn(string Tenant, string ClientId, string Nonce);
