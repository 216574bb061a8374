/*
 * Tests of the rules that the jobs rest on: masking, level labels, the application name, the
 * client IP precedence and the username's failure paths.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Norrabex.Serilog.Attributes;
using Norrabex.Serilog.Enrichers;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Norrabex.Serilog.Tests;

public class RuleTests
{
    /// <summary>
    /// With 0 and 2, "abcdef" keeps "ef" behind four stars. When the shown counts cover the length,
    /// as 3+3 on "abcde" or 9 on "abc", the value stays whole. A negative count also leaves it
    /// whole, and an empty string stays empty.
    /// </summary>
    [Theory]
    [InlineData(0, 0, "abcdef", "******")]
    [InlineData(0, 2, "abcdef", "****ef")]
    [InlineData(0, 9, "abc", "abc")]
    [InlineData(2, 0, "abcdef", "ab****")]
    [InlineData(9, 0, "abc", "abc")]
    [InlineData(2, 2, "secret12", "se****12")]
    [InlineData(3, 3, "abcde", "abcde")]
    [InlineData(-1, 0, "abc", "abc")]
    [InlineData(2, 2, "", "")]
    public void MaskingKeepsTheFirstAndLastCharacters(int first, int last, string value, string expected)
    {
        var attribute = new LogMaskedAttribute { ShowFirst = first, ShowLast = last };

        // The null! arguments stand for the logger-side parameters, which plain string masking
        // does not touch.
        attribute.TryCreateLogEventProperty(null!, "Card", value, null!, out var property);

        Assert.Equal(expected, ((ScalarValue)property!.Value).Value);
    }

    [Fact]
    public void MaskingTakesSequencesDatesAndNothingElse()
    {
        var attribute = new LogMaskedAttribute { ShowLast = 1 };
        var date = new DateTime(2026, 1, 2);

        // Each element of a string array is masked on its own; with ShowLast 1, "ab" becomes "*b".
        attribute.TryCreateLogEventProperty(null!, "Cards", new[] { "ab", "cd" }, null!, out var cards);
        attribute.TryCreateLogEventProperty(null!, "Date", date, null!, out var when);
        attribute.TryCreateLogEventProperty(null!, "Pin", 1234, null!, out var pin);

        Assert.Equal("[\"*b\", \"*d\"]", cards!.Value.ToString());
        // A DateTime passes through unchanged, while an int such as the pin becomes a null scalar.
        Assert.Equal(date, ((ScalarValue)when!.Value).Value);
        Assert.Null(((ScalarValue)pin!.Value).Value);
    }

    /// <summary>
    /// Fatal shares the "error" label, so six levels map to five labels.
    /// </summary>
    [Theory]
    [InlineData(LogEventLevel.Verbose, "trace")]
    [InlineData(LogEventLevel.Debug, "debug")]
    [InlineData(LogEventLevel.Information, "info")]
    [InlineData(LogEventLevel.Warning, "warn")]
    [InlineData(LogEventLevel.Error, "error")]
    [InlineData(LogEventLevel.Fatal, "error")]
    public void LevelsHaveLowercaseLabels(LogEventLevel level, string label)
    {
        var logEvent = new LogEvent(DateTimeOffset.Now, level, null, MessageTemplate.Empty, []);

        new LogLevelEnricher().Enrich(logEvent, new PropertyFactory());

        Assert.Equal(label, ((ScalarValue)logEvent.Properties["LogLevel"]).Value);
    }

    [Fact]
    public void ApplicationNameFallsBackToTheMachineName()
    {
        // An empty configuration has no service_name, so the enricher falls back to
        // Environment.MachineName.
        var logEvent = new LogEvent(DateTimeOffset.Now, LogEventLevel.Information, null, MessageTemplate.Empty, []);

        new ApplicationEnricher(new ConfigurationBuilder().Build()).Enrich(logEvent, new PropertyFactory());

        Assert.Equal(Environment.MachineName, ((ScalarValue)logEvent.Properties["ApplicationName"]).Value);
    }

    [Fact]
    public void ClientIpTakesTheFirstHeaderPresent()
    {
        // Headers are removed one at a time to walk down the precedence: x-original-forwarded-for,
        // then x-real-ip, then x-forwarded-for, then the connection's remote address.
        var context = new DefaultHttpContext();
        context.Request.Headers["x-original-forwarded-for"] = "203.0.113.1";
        context.Request.Headers["x-real-ip"] = "203.0.113.2";
        context.Request.Headers["x-forwarded-for"] = new[] { "203.0.113.3", "203.0.113.4" };

        Assert.Equal("203.0.113.1", context.Request.GetIp());
        context.Request.Headers.Remove("x-original-forwarded-for");
        Assert.Equal("203.0.113.2", context.Request.GetIp());
        context.Request.Headers.Remove("x-real-ip");
        // A multi-valued x-forwarded-for comes back with its values joined by a comma and no
        // spaces.
        Assert.Equal("203.0.113.3,203.0.113.4", context.Request.GetIp());
        context.Request.Headers.Remove("x-forwarded-for");
        // With no header and no remote address, the result is an empty string, not null.
        Assert.Equal(string.Empty, context.Request.GetIp());
        context.Connection.RemoteIpAddress = IPAddress.Parse("198.51.100.7");
        Assert.Equal("198.51.100.7", context.Request.GetIp());
    }

    [Fact]
    public async Task UsernameIsEmptyWithoutAReadableToken()
    {
        // One request has no Authorization header and one carries a bearer value that is not a
        // JWT. Both must still log, with an empty username.
        var lines = await TestService.RunAsync(async client =>
        {
            await client.GetAsync("/t/log");
            var request = new HttpRequestMessage(HttpMethod.Get, "/t/log");
            request.Headers.Add("Authorization", "Bearer not-a-jwt");
            await client.SendAsync(request);
        });

        var hellos = lines.Where(l => l.Str("message") == "hello you").ToList();
        Assert.Equal(2, hellos.Count);
        Assert.All(hellos, l => Assert.Equal(string.Empty, l.Str("username")));
    }

    /// <summary>
    /// Wraps each value in a ScalarValue without destructuring, so the tests can cast an enriched
    /// property straight to ScalarValue.
    /// </summary>
    private sealed class PropertyFactory : ILogEventPropertyFactory
    {
        public LogEventProperty CreateProperty(string name, object? value, bool destructureObjects = false)
        {
            return new LogEventProperty(name, new ScalarValue(value));
        }
    }
}
