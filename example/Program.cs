/*
 * The example service: the host's part of turning the library on, and nothing more.
 */
using Norrabex.Serilog;

var builder = WebApplication.CreateBuilder(args);
builder.ConfigureSerilog();
builder.Services.AddControllers();

var app = builder.Build();
app.MapControllers();
app.Run();
