/*
 * Configures the web host with controllers, Swagger in development, a CORS policy for the local
 * frontend and singleton services, then logs a start message before blocking in Run.
 */
using System.Net;
using MelbeRix.Services;

var builder = WebApplication.CreateBuilder(args);

// Add services
builder.Services.AddControllers();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();

// Add CORS for frontend
builder.Services.AddCors(options =>
{
    options.AddPolicy("AllowReactApp", policy =>
    {
        policy.WithOrigins("http://localhost:5173", "http://127.0.0.1:5173")
              .AllowAnyHeader()
              .AllowAnyMethod();
    });
});

// Register services
builder.Services.AddSingleton<IRS485Service, RS485Service>();
// As singletons, every request shares one RS485Service and its open port, which is why that
// service serializes its work with a lock.
builder.Services.AddSingleton<IHLPProtocol, HLPProtocol>();
builder.Services.AddSingleton<ISystemLogger, SystemLogger>();

// Bind to all network interfaces on port 5174
builder.WebHost.ConfigureKestrel(options =>
{
    // The server listens on every interface, so other machines can reach the API; only the restart
    // endpoint checks for loopback callers.
    options.Listen(IPAddress.Any, 5174);
});

var app = builder.Build();

// Configure middleware
if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

// UseCors sits before the mapped controllers, so the named policy applies to their responses.
app.UseCors("AllowReactApp");
app.UseAuthorization();
app.MapControllers();

// Log system start
var logger = app.Services.GetRequiredService<ISystemLogger>();
await logger.LogInfoAsync("Vellario Motion Backend 啟動", new {
    timestamp = DateTime.Now,
    environment = app.Environment.EnvironmentName,
    urls = "http://0.0.0.0:5174"
});

app.Run();
