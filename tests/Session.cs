using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Starts the program as the host does, on a page, and ends it with Application.Quit so the
/// solutions' background loops stop.
/// </summary>
public abstract class Session : IDisposable
{
    protected GameManager gameManager;
    protected BESOManager besoManager;

    protected void Open(string page)
    {
        Engine.Clear();
        Scenes.Register();
        Host.Start();
        Host.Run("MainPageManager.To" + page + "Page");
        Host.Frames(1);
        gameManager = Get<GameManager>("GameManager");
        besoManager = Get<BESOManager>("BESOManager");
    }

    protected static T Get<T>(string name)
    {
        return Engine.Objects.First(obj => obj.name == name).GetComponent<T>();
    }

    protected static void Type(params string[] lines)
    {
        foreach (string line in lines)
        {
            Host.Run(line);
        }
    }

    /// <summary>
    /// Presses Run and lets frames go until every solution has finished.
    /// </summary>
    protected void RunToEnd()
    {
        Host.Run("BESOManager.Run");
        Stopwatch watch = Stopwatch.StartNew();
        while (!gameManager.runned && watch.Elapsed.TotalSeconds < 120)
        {
            Host.Frames(1);
        }
        Assert.True(gameManager.runned);
        Host.Frames(1);
    }

    public void Dispose()
    {
        Application.Quit();
    }
}
