/*
 * One test for each job of the library, through ConfigureSerilog on a test server, reading the
 * JSON lines that the console sink printed.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Norrabex.Serilog.Tests;

/// <summary>
/// Each test starts a fresh service through TestService.RunAsync and checks the console lines,
/// parsed as JSON, after the host has stopped.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task EveryEventIsOneJsonLine()
    {
        var lines = await TestService.RunAsync(client => client.GetAsync("/t/log"));

        // "hello {Who}" with "you" is rendered into the message text. Single fails if the event is
        // printed twice or not at all.
        var hello = lines.Single(l => l.Str("message") == "hello you");
        Assert.NotEmpty(hello.Str("@timestamp"));
        // Information is labelled "info" and Warning "warn". application_name comes from the
        // service_name setting that TestService puts in the configuration.
        Assert.Equal("info", hello.Str("log_level"));
        Assert.Equal("test-service", hello.Str("application_name"));
        Assert.Equal("LOGIC", hello.Str("type"));
        Assert.Equal("1", hello.Str("@version"));
        Assert.Equal("warn", lines.Single(l => l.Str("message") == "careful").Str("log_level"));
        // The framework's own logging, whose logger names start with Microsoft, must not reach the
        // console.
        Assert.DoesNotContain(lines, l => l.Str("logger_name").StartsWith("Microsoft"));
    }

    [Fact]
    public async Task EventsCarryTheRequestDetails()
    {
        // The token is built without signing credentials and carries only the preferred_username
        // claim, which should appear as username.
        var token = new JwtSecurityTokenHandler().WriteToken(
            new JwtSecurityToken(claims: new[] { new Claim("preferred_username", "alice") }));
        var lines = await TestService.RunAsync(client =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/t/log?x=1");
            request.Headers.Add("Authorization", "Bearer " + token);
            request.Headers.Add("User-Agent", "tester");
            request.Headers.Add("X-Forwarded-Host", "front");
            request.Headers.Add("X-Forwarded-Prefix", "/api");
            request.Headers.Add("src-system", "crm");
            request.Headers.Add("original-host", "origin");
            request.Headers.Add("x-original-forwarded-for", "203.0.113.5");
            request.Headers.Add("x-real-ip", "203.0.113.6");
            return client.SendAsync(request);
        });

        var hello = lines.Single(l => l.Str("message") == "hello you");
        // request_header is a JSON object printed as text, which is why a substring check works.
        // Authorization is left out of it, while custom headers such as src-system stay.
        Assert.DoesNotContain("Authorization", hello.Str("request_header"));
        Assert.Contains("\"src-system\":\"crm\"", hello.Str("request_header"));
        Assert.Equal("/t/log", hello.Str("path"));
        Assert.Equal("?x=1", hello.Str("query_params"));
        Assert.Equal("GET", hello.Str("method"));
        // host joins scheme, host and path, while original_path is the path without its leading
        // slash.
        Assert.Equal("http://localhost/t/log", hello.Str("host"));
        Assert.Equal("203.0.113.5", hello.Str("x_client_ip"));
        Assert.Equal("tester", hello.Str("user_agent"));
        Assert.Equal("t/log", hello.Str("original_path"));
        Assert.Equal("front", hello.Str("x_forwarded_host"));
        Assert.Equal("/api", hello.Str("x_forwarded_prefix"));
        // Each of these headers is also copied to its own field, with its hyphens turned into
        // underscores.
        Assert.Equal("crm", hello.Str("src_system"));
        Assert.Equal("origin", hello.Str("original_host"));
        Assert.Equal("203.0.113.5", hello.Str("x_original_forwarded_for"));
        Assert.Equal("alice", hello.Str("username"));
    }

    [Fact]
    public async Task ClientArgumentsAreLoggedAsThePayload()
    {
        var lines = await TestService.RunAsync(client =>
            client.PostAsJsonAsync("/t/users/7", new { name = "bob", card = "12345678" }));

        // The result filter's entry holds the action's arguments by parameter name: the route
        // value id and the bound user.
        var payload = lines.Responses().Single().GetProperty("request_payload");
        Assert.Equal(7, payload.GetProperty("id").GetInt32());
        Assert.Equal("bob", payload.GetProperty("user").Str("Name"));
        // "12345678" with two characters shown at each end becomes "12" + four stars + "78".
        Assert.Equal("12****78", payload.GetProperty("user").Str("Card"));
        // The injected IServiceProvider and the CancellationToken are not client input and are
        // left out of the payload.
        Assert.False(payload.TryGetProperty("services", out _));
        Assert.False(payload.TryGetProperty("token", out _));
    }

    [Fact]
    public async Task EventsCarryTheTraceOfTheRequest()
    {
        // A W3C traceparent has the form version-traceid-parentid-flags. So the expected trace.id
        // is its second field, while parent.id keeps the whole header.
        const string parent = "00-0af7651916cd43dd8448eb211c80319c-b7ad6b7169203331-01";
        var lines = await TestService.RunAsync(client =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/t/log");
            request.Headers.Add("traceparent", parent);
            return client.SendAsync(request);
        });

        var hello = lines.Single(l => l.Str("message") == "hello you");
        Assert.Equal("0af7651916cd43dd8448eb211c80319c", hello.Str("trace.id"));
        Assert.Equal(parent, hello.Str("parent.id"));
    }

    [Fact]
    public async Task EachLoggedActionWritesOneResponseEntry()
    {
        // /t/secret is NotLogged and /t/hidden is hidden from ApiExplorer. So only /t/log, /plain
        // and the POST with the truncated body "{" write an entry, in that order.
        var lines = await TestService.RunAsync(async client =>
        {
            await client.GetAsync("/t/log");
            await client.GetAsync("/t/secret");
            await client.GetAsync("/t/hidden");
            await client.GetAsync("/plain");
            await client.PostAsync("/t/users/1", new StringContent("{", null, "application/json"));
        });

        var responses = lines.Responses();
        Assert.Equal(3, responses.Count);
        Assert.Equal("200", responses[0].Str("http_status_code"));
        Assert.Equal("info", responses[0].Str("log_level"));
        // payload_response holds a string result as plain text but an object result as JSON, as
        // responses[1] shows.
        Assert.Equal("ok", responses[0].Str("payload_response"));
        Assert.StartsWith("text/plain", responses[0].Str("response_content_type"));
        Assert.True(responses[0].GetProperty("duration").GetDouble() >= 0);
        Assert.Equal("400", responses[1].Str("http_status_code"));
        // /plain answers 400, and that status gives its entry the error level. app_code repeats
        // the prefixed code from the body.
        Assert.Equal("error", responses[1].Str("log_level"));
        Assert.Equal("TSE1", responses[1].Str("app_code"));
        Assert.Equal("TSE1", responses[1].GetProperty("payload_response").Str("Code"));
        // The malformed POST still gets an entry, with a duration between zero and sixty thousand.
        Assert.InRange(responses[2].GetProperty("duration").GetDouble(), 0, 60_000);
    }

    [Fact]
    public async Task ResponseCodesArePrefixed()
    {
        var bodies = new List<(HttpStatusCode, string)>();
        await TestService.RunAsync(async client =>
        {
            foreach (var response in new[]
                     {
                         await client.PostAsJsonAsync("/t/users/7", new { name = "bob" }),
                         await client.GetAsync("/t/missing"),
                         await client.GetAsync("/plain")
                     })
                bodies.Add((response.StatusCode, await response.Content.ReadAsStringAsync()));
        });

        // "TSF101" is the service code "TS", the feature code "F1" and the action's own "01". A
        // bare NotFound gets code "404" and message "Not Found" after the same prefix.
        Assert.Equal((HttpStatusCode.OK, "{\"code\":\"TSF101\",\"message\":\"bob\"}"), bodies[0]);
        Assert.Equal((HttpStatusCode.NotFound, "{\"code\":\"TSF1404\",\"message\":\"Not Found\"}"), bodies[1]);
        // PlainController has no feature code, so its "E1" gains only "TS". Its ErrorResponse body
        // is answered with status 400.
        Assert.Equal((HttpStatusCode.BadRequest, "{\"code\":\"TSE1\",\"message\":\"plain\"}"), bodies[2]);
    }

    [Fact]
    public async Task SensitivePropertiesAreHiddenByTheirAttributes()
    {
        var lines = await TestService.RunAsync(client => client.PostAsJsonAsync("/t/users/7",
            new { name = "bob", card = "12345678", email = "bob@x.io", phone = "555", address = "Main", password = "pw" }));

        var user = lines.Responses().Single().GetProperty("request_payload").GetProperty("user");
        Assert.Equal("12****78", user.Str("Card"));
        // Email and Phone are expected as lowercase hex hashes of their UTF-8 bytes, computed here
        // the same way StringExtensions computes them.
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData("bob@x.io"u8)), user.Str("Email"));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("555"u8)), user.Str("Phone"));
        // The address is checked by decrypting it with the library's key and IV and comparing the
        // plaintext.
        using var aes = Aes.Create();
        aes.Key = StringExtensions.CipherKey;
        var plain = aes.DecryptCbc(Convert.FromBase64String(user.Str("Address")), StringExtensions.CipherIv);
        Assert.Equal("Main", Encoding.UTF8.GetString(plain));
        Assert.False(user.TryGetProperty("Password", out _));
        // Balance is scalar through its own LogAsScalar(true), and Limit through the LogAsScalar
        // on Money; both print Money.ToString.
        Assert.Equal("12.5 EUR", user.Str("Balance"));
        Assert.Equal("12.5 EUR", user.Str("Limit"));
        // The same attributes shape the destructured user in the "Creating" message, so the mask
        // shows there and the password does not.
        var message = lines.Single(l => l.Str("message").StartsWith("Creating")).Str("message");
        Assert.Contains("12****78", message);
        Assert.DoesNotContain("pw", message);
    }

    [Fact]
    public async Task SpecialValuesAreLoggedByTheirShape()
    {
        var lines = await TestService.RunAsync(client =>
        {
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(new byte[5]), "file", "photo.png");
            return client.PostAsync("/t/upload", form);
        });

        var file = lines.Responses().Single().GetProperty("request_payload").GetProperty("file");
        Assert.Equal("photo.png", file.Str("FileName"));
        Assert.Equal(5, file.GetProperty("Length").GetInt64());
        // The upload action is the only TestController action logging in this run, so its single
        // message can be picked by logger name.
        var message = lines.Single(l => l.Str("logger_name").EndsWith("TestController")).Str("message");
        // The HttpResponseMessage is logged by its shape: the status as a number, a multi-valued
        // header joined with a comma, and no Authorization value.
        Assert.Contains("\"StatusCode\":202", message);
        Assert.Contains("\"X-Trace\":\"a,b\"", message);
        Assert.DoesNotContain("secret", message);
        // A stream is logged as "<binary>" with its length instead of its bytes. A property whose
        // getter throws becomes a text naming the exception type, and the event is still written.
        Assert.Contains("\"Content\":\"<binary>\",\"Length\":3", message);
        Assert.Contains("The property accessor threw an exception: InvalidOperationException", message);
    }

    [Fact]
    public async Task ExceptionsBecomeResponses()
    {
        var bodies = new List<string>();
        var lines = await TestService.RunAsync(async client =>
        {
            // The kinds cover each exception type that the exception filter tells apart, plus one
            // it does not know.
            foreach (var kind in new[] { "validate", "caught", "uncaught", "file", "other" })
            {
                var response = await client.GetAsync("/t/fail?kind=" + kind);
                bodies.Add($"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
            }
        });

        // Each code gets the prefix "TSF1". Validation and caught failures answer 400; uncaught
        // ones answer 500.
        Assert.Equal("400 {\"code\":\"TSF1V1\",\"message\":\"invalid\"}", bodies[0]);
        Assert.Equal("400 {\"code\":\"TSF1C1\",\"message\":\"caught\"}", bodies[1]);
        Assert.Equal("500 {\"code\":\"TSF1U1\",\"message\":\"uncaught\"}", bodies[2]);
        // FileNotFoundException answers 404 with S998, and any other exception answers 500 with
        // S999, so only the start of those bodies is compared.
        Assert.StartsWith("404 {\"code\":\"TSF1S998\"", bodies[3]);
        Assert.StartsWith("500 {\"code\":\"TSF1S999\"", bodies[4]);
        var errors = lines.Where(l => l.Str("logger_name").EndsWith("SerilogExceptionFilter")).ToList();
        // The exception filter logs all five at error level. Each exception text starts with the
        // type name and then the message.
        Assert.Equal(5, errors.Count);
        Assert.All(errors, e => Assert.Equal("error", e.Str("log_level")));
        Assert.StartsWith("Norrabex.Models.ValidateException: invalid", errors[0].Str("exception"));
    }
}
