using System;
using System.Collections.Generic;
using System.Threading;
using Potentiostat;
using xenSTAT;
using Xunit;

/// <summary>
/// The device stand-in, started once on ./COM3 in the test's folder, and the runs' expectations.
/// </summary>
static class Board
{
    public static readonly Device Device = new Device("COM3");

    /// <summary>
    /// Settings of each technique with a negative value among them, as setXXXParameters takes
    /// them, and the {potential, current} pairs of the run they give (current = E / Rtial).
    /// </summary>
    public static readonly Dictionary<string, (int[] settings, double[][] sweep)> Runs = new()
    {
        ["CV"] = (new[] { -20, 30, -40, 100, 2, 20, 10 },
            Pairs(10, -20, 0, 20, 30, 10, -10, -30, -40)),
        ["SWV"] = (new[] { 50, -40, -40, 25, 20, 10, 10 }, Pairs(10, 50, 10, -30, -40)),
        ["IT"] = (new[] { -70, 1, 250, 10 }, Pairs(10, -70, -70, -70, -70)),
        ["DPV"] = (new[] { -30, 20, 25, 25, 25, 50, 10, 10 }, Pairs(10, -30, -5, 20)),
    };

    static double[][] Pairs(double rtial, params double[] potentials) =>
        Array.ConvertAll(potentials, e => new[] { e, e / rtial });

    /// <summary>
    /// Points PNP_DEVICES at the stand-in and, when a technique is named, sends its settings.
    /// </summary>
    public static IOContrl Connect(string technique = null)
    {
        _ = Device; // started on first use
        Environment.SetEnvironmentVariable("PNP_DEVICES", "Arduino Uno (COM3)|Arduino LLC");
        var io = new IOContrl();
        if (technique != null)
            Send(io, technique);
        return io;
    }

    public static void Send(IOContrl io, string technique)
    {
        int[] s = Runs[technique].settings;
        Assert.True(technique switch
        {
            "CV" => io.setCVParameters(s[0], s[1], s[2], s[3], s[4], s[5], s[6]),
            "SWV" => io.setSWVParameters(s[0], s[1], s[2], s[3], s[4], s[5], s[6]),
            "IT" => io.setITParameters(s[0], s[1], s[2], s[3]),
            _ => io.setDPVParameters(s[0], s[1], s[2], s[3], s[4], s[5], s[6], s[7]),
        });
    }

    /// <summary>
    /// Calls io's method of that name with the arguments given.
    /// </summary>
    public static void Call(IOContrl io, string method, params object[] arguments) =>
        typeof(IOContrl).GetMethod(method, Array.ConvertAll(arguments, a => a.GetType())).Invoke(io, arguments);

    /// <summary>
    /// Runs the technique with a handler until its end notice and returns each call's pair and
    /// isTestEnd; the list goes on growing if the handler is called again.
    /// </summary>
    public static List<(double[] pair, bool end)> RunWithHandler(IOContrl io, string technique)
    {
        var calls = new List<(double[], bool)>();
        var ended = new ManualResetEventSlim();
        Call(io, "Run" + technique, (EventHandler)((sender, e) =>
        {
            calls.Add(((double[])io.returnValue.Clone(), io.isTestEnd));
            if (io.isTestEnd)
                ended.Set();
        }));
        Assert.True(ended.Wait(TimeSpan.FromSeconds(10)));
        return calls;
    }
}
