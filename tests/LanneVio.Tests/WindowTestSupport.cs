using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Forms;
using LanneVio.Abstractions;
using LanneVio.Licensing;
using LanneVio.MyApplication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LanneVio.Tests;

/// <summary>What the window tests share: the start's host, the STA thread the window needs, and closing message boxes.</summary>
internal static class WindowTestSupport
{
    public static readonly Type Program = typeof(MainForm).Assembly.GetType("LanneVio.Program", throwOnError: true)!;

    /// <summary>Builds the host as the start does (Program.BuildHost) and gives it the licence made in the test.</summary>
    public static IHost BuildHost(AppConfig config, LicenseContext license)
    {
        var host = (IHost)Program.GetMethod("BuildHost", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [Array.Empty<string>(), new SC.Module.Logger.Logger(), config, new LicenseManager()])!;
        host.Services.GetRequiredService<LicenseContextHolder>().Context = license;
        return host;
    }

    /// <summary>Runs the body on an STA thread; an exception there fails the test, and so does a body still running after the timeout.</summary>
    public static void RunOnStaThread(Action body, TimeSpan? timeout = null)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (timeout is null)
        {
            thread.Join();
        }
        else if (!thread.Join(timeout.Value))
        {
            throw new Xunit.Sdk.XunitException("The thread did not end.");
        }

        if (failure is not null)
        {
            throw new Xunit.Sdk.XunitException(failure.ToString());
        }
    }

    /// <summary>
    /// Closes each message box the code under test shows, while the returned scope lives; each
    /// box's text goes into messages when given.
    /// </summary>
    public static IDisposable DismissMessageBoxes(List<string>? messages = null)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
            {
                messages?.Add(WindowRecorder.MessageOf(form));
                form.Close();
            }
        };
        timer.Start();
        return timer;
    }
}

/// <summary>
/// Runs a window's await continuations on the test's thread: Mono's
/// WindowsFormsSynchronizationContext posts to the first UI thread of the process.
/// </summary>
internal sealed class PumpedContext : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _queue = new();

    public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));

    public void RunPending()
    {
        while (_queue.TryDequeue(out var item))
        {
            item.Callback(item.State);
        }
    }
}
