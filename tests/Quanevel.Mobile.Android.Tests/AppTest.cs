using Android.App;
using Android.Content.PM;
using Device;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Quanevel.Mobile.Android.Activities;
using Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quanevel.Mobile.Android.Tests;

/// <summary>
/// Starts the server stand-in afresh from its data file and the app on the device, as a user would.
/// </summary>
public abstract class AppTest : IDisposable
{
    private WebApplication _server;

    protected AppTest(bool startServer = true)
    {
        Host.DataDirectory = Directory.CreateTempSubdirectory().FullName;
        Host.PermissionAnswer = Permission.Granted;
        if (startServer)
        {
            _server = ServerProgram.Build(Array.Empty<string>(), Path.Combine(AppContext.BaseDirectory, "data.json"));
            _server.StartAsync().Wait();
            Data = _server.Services.GetRequiredService<Data>();
        }
        Phone = Launch();
    }

    protected Data Data { get; }

    protected Phone Phone { get; private set; }

    protected static Phone Launch()
    {
        return new Phone(typeof(LoginActivity).Assembly);
    }

    protected string SignIn(string pin = "1234")
    {
        Phone.Do("type serverEdit localhost");
        Phone.Do("type pinEdit " + pin);
        return Phone.Do("tap loginButton");
    }

    protected string Open(string menuItem)
    {
        Phone.Do("drawer");
        return Phone.Do("tap " + menuItem);
    }

    /// <summary>
    /// Carries out the commands in order and returns the screen after the last.
    /// </summary>
    protected string Do(params string[] commands)
    {
        var screen = "";
        foreach (var command in commands)
        {
            screen = Phone.Do(command);
        }
        return screen;
    }

    /// <summary>
    /// The server goes away, as when the phone loses its connection to it.
    /// </summary>
    protected void StopServer()
    {
        _server?.StopAsync().Wait();
        _server?.DisposeAsync().AsTask().Wait();
        _server = null;
    }

    public void Dispose()
    {
        StopServer();
    }
}
