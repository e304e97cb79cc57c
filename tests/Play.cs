using System;
using System.Linq;
using Celeste;
using Example;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Each test starts the mods through the example's host, on a map of its own, and unloads them
/// after, or before it starts them again.
/// </summary>
public abstract class Play : IDisposable
{
    protected const string Floor = "solid 0 160 width=320 height=20\n";
    protected Host Host;

    protected Player Player => Host.Player;

    protected void Start(string map, string hyperline = "0.3.6")
    {
        Host?.Dispose();
        Host = new Host(null, hyperline);
        Host.LoadMap(map);
        Host.Step();
    }

    protected T Find<T>() where T : Entity => Host.Level.Entities.OfType<T>().FirstOrDefault();

    protected void StepUntil(Func<bool> done, int mostFrames = 600)
    {
        for (int i = 0; !done(); i++)
        {
            Assert.True(i < mostFrames, "never happened");
            Host.Step();
        }
    }

    public void Dispose() => Host?.Dispose();
}
