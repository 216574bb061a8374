/*
 * Test helper: a service that turns the library on with ConfigureSerilog on a TestServer, with
 * controllers of its own, and returns the JSON lines that the console sink printed.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Norrabex.Models;
using Norrabex.Serilog.Attributes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norrabex.Serilog.Tests;

internal static class TestService
{
    /// <summary>
    /// Console.Out is swapped for a StringWriter for the whole run. The console belongs to the
    /// whole process, which is why the assembly turns off test parallelization.
    /// </summary>
    public static async Task<List<JsonElement>> RunAsync(Func<HttpClient, Task> send)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        // The finally block puts the previous writer back even when building the host or the send
        // callback throws.
        try
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseTestServer();
            // service_name becomes the application_name field, and service_code "TS" begins every
            // response code the tests check.
            builder.Configuration["service_name"] = "test-service";
            builder.Configuration["service_code"] = "TS";
            builder.ConfigureSerilog();
            // AddApplicationPart lets MVC find the controllers in this test assembly, which is not
            // the entry assembly under the test runner.
            builder.Services.AddControllers().AddApplicationPart(typeof(TestService).Assembly);
            await using (var app = builder.Build())
            {
                app.MapControllers();
                await app.StartAsync();
                // The callback gets the in-memory client. Every request must be awaited inside it,
                // because the host stops right after.
                await send(app.GetTestClient());
                await app.StopAsync();
            }
        }
        finally
        {
            Console.SetOut(previous);
        }

        // Each non-empty line must be one JSON document, since JsonDocument.Parse throws on any
        // other text. The documents are not disposed, so their RootElements stay readable.
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).ToList();
    }

    public static string Str(this JsonElement line, string name)
    {
        // A missing property gives an empty string, so assertions on absent fields compare with ""
        // instead of throwing. For an object, ToString gives its raw JSON.
        return line.TryGetProperty(name, out var value) ? value.ToString() : string.Empty;
    }

    public static List<JsonElement> Responses(this List<JsonElement> lines)
    {
        // Keeps the result filter's entries, one per logged action, in the order they were
        // printed.
        return lines.Where(l => l.Str("logger_name").EndsWith("SerilogResultFilter")).ToList();
    }
}

/// <summary>
/// Uses feature code "F1", so its response codes carry the prefix "TSF1".
/// </summary>
[ApiController]
[Route("t")]
[FeatureCode("F1")]
public class TestController : ControllerBase
{
    private readonly ILogger<TestController> _logger;

    public TestController(ILogger<TestController> logger)
    {
        _logger = logger;
    }

    [HttpGet("log")]
    public string Log()
    {
        _logger.LogInformation("hello {Who}", "you");
        _logger.LogWarning("careful");
        return "ok";
    }

    [HttpPost("users/{id}")]
    public MessageResponse Create(int id, User user, [FromServices] IServiceProvider services, CancellationToken token)
    {
        _logger.LogInformation("Creating {@User}", user);
        return new MessageResponse { Code = "01", Message = user.Name };
    }

    [HttpPost("upload")]
    public string Upload(IFormFile file)
    {
        // The Authorization value "secret" must not appear in the logged message, while X-Trace
        // keeps both of its values.
        var response = new HttpResponseMessage(System.Net.HttpStatusCode.Accepted);
        response.Headers.TryAddWithoutValidation("Authorization", "secret");
        response.Headers.Add("X-Trace", new[] { "a", "b" });
        _logger.LogInformation("{@Response} {@Stream} {@Broken}", response, new MemoryStream(new byte[3]), new Broken());
        return file.FileName;
    }

    [HttpGet("missing")]
    public IActionResult Missing() => NotFound();

    [HttpGet("fail")]
    public IActionResult Fail(string kind)
    {
        throw kind switch
        {
            "validate" => new ValidateException("V1", "invalid"),
            "caught" => new CaughtException("C1", "caught"),
            "uncaught" => new UncaughtException("U1", "uncaught"),
            "file" => new FileNotFoundException("gone"),
            _ => new InvalidOperationException("other")
        };
    }

    [NotLogged]
    [HttpGet("secret")]
    public string Secret() => "secret";

    /// <summary>
    /// Hidden from ApiExplorer, which keeps it out of the response entries, as NotLogged does for
    /// Secret.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet("hidden")]
    public string Hidden() => "hidden";
}

/// <summary>
/// Has no FeatureCode, so its codes take only the service prefix.
/// </summary>
[ApiController]
[Route("plain")]
public class PlainController : ControllerBase
{
    [HttpGet]
    public ErrorResponse Get() => new() { Code = "E1", Message = "plain" };
}

public class User
{
    public string Name { get; set; } = string.Empty;

    [LogMasked(ShowFirst = 2, ShowLast = 2)]
    public string Card { get; set; } = string.Empty;

    [LogMd5]
    public string Email { get; set; } = string.Empty;

    [LogSha256]
    public string Phone { get; set; } = string.Empty;

    [LogCipher]
    public string Address { get; set; } = string.Empty;

    [NotLogged]
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// The property-level LogAsScalar(true) here and the class-level LogAsScalar on Money both log
    /// "12.5 EUR".
    /// </summary>
    [LogAsScalar(true)]
    public Money Balance { get; set; } = new();

    public Money Limit { get; set; } = new();
}

[LogAsScalar]
public class Money
{
    public decimal Amount { get; set; } = 12.5m;

    public override string ToString() => $"{Amount} EUR";
}

/// <summary>
/// Fails throws from its getter, and destructuring must carry on past it; Pin uses the default
/// masking counts.
/// </summary>
public class Broken
{
    [LogMasked]
    public string Pin { get; set; } = "1234";

    public string Fails => throw new InvalidOperationException();
}
