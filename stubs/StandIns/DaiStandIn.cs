// Stand-in for a DAI server and its OpenID Connect token authority, on one port. It answers:
//   GET  /.well-known/openid-configuration  {"issuer", "token_endpoint": "<base>/token", "grant_types_supported"}
//   POST /token   grant_type=client_credentials, client id and secret as Basic credentials (or client_id and
//                 client_secret form fields)  -> {"access_token", "token_type": "Bearer", "expires_in"};
//                 a wrong id or secret -> 401 {"error": "invalid_client", "error_description"}
//   POST /api/v1/sut  Authorization: Bearer <token>, body {"connection": "<name>"}
//                 -> {"address": "<host:port>", "password": "<password>"} as given with --address and --password;
//                 an unknown token -> 401 {"error": "invalid_token", "error_description"}
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace StandIns;

/// <summary>
/// The <c>dai</c> verb: <c>dai --clientId ID --clientSecret SECRET --address HOST:PORT [--password P] [--port N]</c>; port 0 picks a free port.
/// </summary>
public sealed class DaiStandIn
{
    private readonly ConcurrentDictionary<string, bool> tokens = new();
    private string clientId = string.Empty, clientSecret = string.Empty, address = string.Empty;
    private string? password;

    /// <summary>
    /// Serves until the process is stopped; returns 1 on bad arguments.
    /// </summary>
    public int Run(string[] args)
    {
        int port = 0;
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"Missing value for {args[i]}");
                switch (args[i])
                {
                    case "--port": port = int.Parse(Value(), CultureInfo.InvariantCulture); break;
                    case "--clientId": this.clientId = Value(); break;
                    case "--clientSecret": this.clientSecret = Value(); break;
                    case "--address": this.address = Value(); break;
                    case "--password": this.password = Value(); break;
                    default: throw new ArgumentException($"Unexpected argument '{args[i]}'");
                }
            }

            if (this.clientId.Length == 0 || this.address.Length == 0)
            {
                throw new ArgumentException("--clientId and --address are required");
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            Console.Error.WriteLine($"dai: {ex.Message}");
            Console.Error.WriteLine("Usage: dai --clientId ID --clientSecret SECRET --address HOST:PORT [--password P] [--port N]");
            return 1;
        }

        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Listening on http://127.0.0.1:{port}");
        while (listener.IsListening)
        {
            var context = listener.GetContext();
            _ = Task.Run(() => this.Handle(context, $"http://127.0.0.1:{port}"));
        }

        return 0;
    }

    private static JsonObject Error(string error, string description) => new() { ["error"] = error, ["error_description"] = description };

    private async Task Handle(HttpListenerContext context, string baseUrl)
    {
        var request = context.Request;
        var body = await new StreamReader(request.InputStream).ReadToEndAsync();
        // The discovery document holds only issuer, token_endpoint and grant_types_supported,
        // fewer fields than OpenID Connect Discovery requires (jwks_uri and
        // response_types_supported among them), so a client that checks the document fully would
        // reject it.
        var (status, answer) = (request.HttpMethod, request.Url!.AbsolutePath) switch
        {
            ("GET", "/.well-known/openid-configuration") => (200, new JsonObject
            {
                ["issuer"] = baseUrl,
                ["token_endpoint"] = baseUrl + "/token",
                ["grant_types_supported"] = new JsonArray("client_credentials"),
            }),
            ("POST", "/token") => this.Token(request.Headers["Authorization"], HttpUtility.ParseQueryString(body)),
            ("POST", "/api/v1/sut") => this.Sut(request.Headers["Authorization"]),
            _ => (404, Error("not_found", $"No route for {request.HttpMethod} {request.Url.AbsolutePath}")),
        };

        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {request.HttpMethod} {request.Url.AbsolutePath} -> {status}");
        var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private (int, JsonObject) Token(string? authorization, System.Collections.Specialized.NameValueCollection form)
    {
        var (id, secret) = (form["client_id"], form["client_secret"]);
        if (authorization?.StartsWith("Basic ", StringComparison.Ordinal) == true)
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':', 2);
            (id, secret) = (Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : null);
        }

        if (form["grant_type"] != "client_credentials")
        {
            return (400, Error("unsupported_grant_type", "Only the client_credentials grant is supported."));
        }

        if (id != this.clientId || secret != this.clientSecret)
        {
            return (401, Error("invalid_client", $"Invalid client credentials for client '{id}'."));
        }

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        this.tokens[token] = true;
        // The token stays in tokens for the life of the process, so Sut accepts it even after the
        // 300 seconds given in expires_in, where a real authority rejects expired tokens.
        return (200, new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 300 });
    }

    private (int, JsonObject) Sut(string? authorization)
    {
        if (authorization?.StartsWith("Bearer ", StringComparison.Ordinal) != true || !this.tokens.ContainsKey(authorization[7..]))
        {
            return (401, Error("invalid_token", "A bearer token from the authority is required."));
        }

        return (200, new JsonObject { ["address"] = this.address, ["password"] = this.password });
    }
}
