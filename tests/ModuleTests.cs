/*
 * Checks how modules plug into the host. The example host resolves the Keycloak user service and
 * the table layout service and keeps its actions behind sign-in. The Keycloak service reads users
 * with GET and maps their attributes. A service collection built by hand with delegate settings
 * and the default user service reads users with POST. LeftMenuModel converts to LeftMenu column by
 * column.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evrerel.Api.Models;
using Evrerel.Api.Services;
using Evrerel.EF.Core.Stores;
using Evrerel.Models.Core;

namespace Evrerel.Api.Tests;

public class ModuleTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task Example_loads_the_module_behind_sign_in()
    {
        // Resolving inside a scope lets services registered as scoped be created; the asserted
        // types are the ones the example host chooses.
        using var scope = api.Services.CreateScope();
        Assert.IsType<KeycloakUserService>(scope.ServiceProvider.GetRequiredService<ISsoUserService>());
        Assert.IsType<TableLayoutService>(scope.ServiceProvider.GetRequiredService<ITableLayoutService>());

        // Without X-User-Id the request is not signed in and gets 401; the default user root gets
        // 200.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Post("GetParameterList", user: null)).Status);
        Assert.Equal(HttpStatusCode.OK, (await api.Post("GetParameterList")).Status);
    }

    [Fact]
    public async Task Keycloak_users_are_read_with_get_and_mapped()
    {
        // The handler belongs to the class's shared fixture, so each test sets the status and body
        // it needs before calling.
        api.Sso.Status = HttpStatusCode.OK;
        api.Sso.Body = """
            [{"id":"1","username":"wei","firstName":"Wei","lastName":"Li","email":"w@x",
              "attributes":{"fullName":["Li Wei"],"locale":["en"],"mobile":["123"]}},
             {"id":"2","username":"an","firstName":"An","lastName":"Wu"}]
            """;
        var service = api.Services.GetRequiredService<ISsoUserService>();

        var users = await service.GetAllUsersAsync("Bearer token");

        Assert.Equal(HttpMethod.Get, api.Sso.Last.Method);
        Assert.Equal("http://127.0.0.1:5081/admin/realms/master/users", api.Sso.Last.RequestUri.ToString());
        Assert.Equal("Bearer token", api.Sso.Last.Headers.Authorization.ToString());
        // fullName, locale and mobile are each taken from the first element of their attribute
        // array.
        Assert.Equal(("1", "wei", "Li Wei", "en", "123"), (users[0].Id, users[0].UserName, users[0].DisplayName, users[0].DefaultLanguage, users[0].PhoneNumber));
        // Without attributes: last name then first name, and the default language.
        Assert.Equal(("WuAn", "zh-CN", null), (users[1].DisplayName, users[1].DefaultLanguage, users[1].PhoneNumber));

        api.Sso.Status = HttpStatusCode.Unauthorized;
        // A non-success status yields an empty list instead of an exception.
        Assert.Empty(await service.GetAllUsersAsync("Bearer token"));
    }

    [Fact]
    public async Task Delegate_settings_and_default_user_service_read_users_with_post()
    {
        // This test builds its own provider, so it needs a handler of its own. The body is in the
        // wrapped Success/Data shape.
        var handler = new SsoHandler { Body = """{"Success":true,"Data":[{"Id":"7","UserName":"sam"}]}""" };
        var services = new ServiceCollection();
        // No host is involved here: an empty configuration is enough, and the registration methods
        // chain from the builder's constructor.
        new EvrerelApiServiceBuilder(services, new ConfigurationBuilder().Build())
            .AddEvrerelSystemService<SystemDbContext>(s =>
            {
                s.BaseUrl = "http://127.0.0.1:5082/";
                s.UserInfoUrl = "users";
            })
            .AddDefaultUserService();
        services.AddHttpClient("sso").ConfigurePrimaryHttpMessageHandler(() => handler);
        using var provider = services.BuildServiceProvider();

        var users = await provider.GetRequiredService<ISsoUserService>().GetAllUsersAsync("Bearer t");

        Assert.Equal(HttpMethod.Post, handler.Last.Method);
        Assert.Equal("http://127.0.0.1:5082/users", handler.Last.RequestUri.ToString());
        Assert.Equal(("7", "sam"), (users.Single().Id, users.Single().UserName));
    }

    [Fact]
    public void Menu_model_converts_every_column()
    {
        var model = new LeftMenuModel
        {
            CreateUser = "c", UpdateTime = DateTimeOffset.Now, UpdateUser = "u", SystemCatalogId = "s", Code = "code",
            Path = "/p", MobilePath = "/m", Name = "n", PageIndex = 3, IsDisplay = true, MenuLevel = 2,
            LimitComputer = true, ParentMenuId = "parent", Icon = "i", IsLeaf = true, Component = "comp", IsAffix = true, Memo = "memo"
        };

        var menu = (LeftMenu)model;

        foreach (var property in typeof(LeftMenuModel).GetProperties())
        {
            // Compares each LeftMenuModel property with the LeftMenu property of the same name.
            // Because every column holds a non-default value above, any column the conversion
            // fails to copy makes this fail.
            Assert.Equal(property.GetValue(model), typeof(LeftMenu).GetProperty(property.Name)!.GetValue(menu));
        }
        // The menu keeps the model object itself, not a copy, as ExtendedProps.
        Assert.Same(model, menu.ExtendedProps);
    }
}
