/*
 * The example's controller: one action for each way a request reaches the library's logging.
 */
using Microsoft.AspNetCore.Mvc;
using Norrabex.Models;
using Norrabex.Serilog.Attributes;

namespace Norrabex.Serilog.Example.Controllers;

/// <summary>
/// Every action here answers under the route "users". The feature code "01" goes between the
/// service code and each response code, as the tests show with "F1".
/// </summary>
[ApiController]
[Route("users")]
[FeatureCode("01")]
public class UsersController : ControllerBase
{
    private readonly ILogger<UsersController> _logger;

    public UsersController(ILogger<UsersController> logger)
    {
        _logger = logger;
    }

    [HttpPost]
    public MessageResponse Create(User user)
    {
        // The @ makes Serilog destructure the user, so the property attributes on User decide what
        // this message holds.
        _logger.LogInformation("Creating {@User}", user);
        return new MessageResponse { Code = "200", Message = $"Created {user.Name}" };
    }

    [HttpPost("avatar")]
    public MessageResponse Upload(IFormFile file)
    {
        return new MessageResponse { Code = "201", Message = $"Stored {file.Length} bytes" };
    }

    [HttpGet("fail")]
    public IActionResult Fail(string kind)
    {
        // Going by the tests' matching action, "validate" and "caught" answer 400 and "uncaught"
        // answers 500. The file error answers 404 with code S998, and anything else answers 500
        // with code S999.
        throw kind switch
        {
            "validate" => new ValidateException("V01", "The name is required."),
            "caught" => new CaughtException("C01", "The user already exists."),
            "uncaught" => new UncaughtException("U01", "The user store is down."),
            "file" => new FileNotFoundException("users.csv"),
            _ => new InvalidOperationException("Something else broke.")
        };
    }

    [HttpGet("{id:int}")]
    public IActionResult Find(int id)
    {
        // Id 0 gives a bare 404; any other id gives a 400 whose body carries code E01.
        return id == 0 ? NotFound() : BadRequest(new ErrorResponse { Code = "E01", Message = $"User {id} is locked." });
    }

    /// <summary>
    /// NotLogged keeps this action out of the response entries.
    /// </summary>
    [NotLogged]
    [HttpGet("health")]
    public string Health() => "ok";
}

public class User
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// With these counts, "1234567890" is logged as "12******90".
    /// </summary>
    [LogMasked(ShowFirst = 2, ShowLast = 2)]
    public string Card { get; set; } = string.Empty;

    [LogMd5]
    public string Email { get; set; } = string.Empty;

    [LogSha256]
    public string Phone { get; set; } = string.Empty;

    [LogCipher]
    public string Address { get; set; } = string.Empty;

    /// <summary>
    /// NotLogged drops the password from the request payload and from destructured messages alike.
    /// </summary>
    [NotLogged]
    public string Password { get; set; } = string.Empty;
}
