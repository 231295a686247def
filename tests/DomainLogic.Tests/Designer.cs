using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.DesignCommands;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using Infrastructure.Persistance;
using Microsoft.Extensions.Logging.Abstractions;
using Turbolift;
using Turbolift.WarpClasses;

namespace DomainLogic.Tests;

/// <summary>
/// The designer as its start joins it: an AppState over 014's InMemory store, and the drawing
/// state it creates, driven the way the UI drives it (start a command, pick points, select,
/// complete the step).
/// </summary>
internal sealed class Designer
{
    // Type C, rotationally symmetric, 0..90 vertical, metres, 30 W, 0.6 m square.
    internal const string Ies =
        "IESNA:LM-63-2002\n[TEST] T1\n[MANUFAC] Acme\nTILT=NONE\n" +
        "1 3000 1 5 1 1 2 0.6 0.6 0\n1 1 30\n0 22.5 45 67.5 90\n0\n500 400 300 200 100\n";

    public AppState App { get; }
    public DisplayDrawingState Drawing => App.drawingState;
    public IProjectData Project { get; }
    public List<DesignerCommandResult> Ended { get; } = new();

    public Designer(bool debug = true)
    {
        Project = new InMemory();
        App = new AppState(Project, NullLogger.Instance, debug);
        App.ApplyUserSettings(new ProjectSettings());
        // Raw picks: no object snap, so the points given are the points used.
        Drawing.ObjectSnap.Enabled = false;
        Drawing.OnCommandEnded += (_, result) => Ended.Add(result);
    }

    public static RawPickData At(double x, double y, double z = 0) =>
        new(new XYZ(x, y, z), new XYZ(x, y, z + 100), new XYZ(0, 0, -1), [], 100);

    public DesignerCommandResult Run(string command, Dictionary<string, object>? parameters = null, params (double x, double y)[] points)
    {
        int before = Ended.Count;
        Drawing.StartCommand(command, parameters);
        foreach (var (x, y) in points)
        {
            Drawing.PointSelected(At(x, y));
        }
        if (Ended.Count == before)
        {
            Drawing.StepCompleted();
        }
        Assert.True(Ended.Count > before, $"{command} did not end");
        return Ended[^1];
    }

    public void Select(params Guid[] ids) => Drawing.EntitiesSelected(ids, null);

    public string WriteIes()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "t1.ies");
        File.WriteAllText(path, Ies);
        return path;
    }

    public T[] All<T>() where T : DomainData.Entity.BaseEntity => Project.GetEntityType<T>().ToArray();

    /// <summary>
    /// Plays the bridge's end of the designer's pipe, so what the designer sends can be read.
    /// </summary>
    public ServerPipeConnection ConnectBridge()
    {
        var guid = Guid.NewGuid();
        var server = new ServerPipeConnection(guid, WarpComponent.Designer);
        App.StartPipes(guid, wait: true);
        Assert.True(App.BridgeService.IsConnected);
        return server;
    }

    public static PipeCommand Take(IServerPipeConnection server, WarpCommand command)
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (DateTime.UtcNow < until)
        {
            lock (server.ReadLock)
            {
                if (server.ReadQueue.Count > 0)
                {
                    var next = server.ReadQueue.Dequeue();
                    if (next.Command == command)
                    {
                        // The bridge does only what is addressed to it (WarpBridge.Worker_ProcessCommand).
                        Assert.Equal(WarpComponent.Bridge, next.Target);
                        return next;
                    }
                }
            }
            Thread.Sleep(20);
        }
        throw new TimeoutException($"no {command} reached the bridge");
    }

    /// <summary>
    /// Commands that start work off the calling thread end later; this waits for that.
    /// </summary>
    public DesignerCommandResult WaitEnded(int before)
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (Ended.Count <= before && DateTime.UtcNow < until) Thread.Sleep(20);
        Assert.True(Ended.Count > before, "the command did not end");
        return Ended[^1];
    }
}
