/*
 * Registers the system module with its user service, makes the HeaderAuthenticationHandler scheme
 * the default, and adds authorization plus the licence and cloud services. It then builds the app,
 * creates the system database schema if it is absent, and serves controllers with authentication
 * running before authorization.
 */
using Microsoft.AspNetCore.Authentication;
using Evrerel.Api;
using Evrerel.EF.Core.Stores;
using Evrerel.Interfaces;
using Evrerel.Services.Cloud;
using Stubs;

// A host that loads the system module, with the stand-ins of stubs/ for what a real host hands in.
var builder = WebApplication.CreateBuilder(args);

new EvrerelApiServiceBuilder(builder.Services, builder.Configuration)
    .AddEvrerelSystemService<SystemDbContext>()
    .AddKeycloakUserService();
builder.Services.AddAuthentication(HeaderAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, HeaderAuthenticationHandler>(HeaderAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization();
builder.Services.AddSingleton<ILicenseService, LicenseService>();
builder.Services.AddSingleton<ICloudClient, CloudClient>();

var app = builder.Build();
// The context is resolved from a scope made for this one call and disposed right after, before the
// app takes requests.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<SystemDbContext>().Database.EnsureCreated();
}
// Authentication must come first so that authorization and the controllers' User see the principal
// the scheme built.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program
{
}
