using System;
using System.IO;
using System.Linq;
using Potentiostat;
using xenSTAT;
using Xunit;

public class DeviceTests
{
    [Fact]
    public void ProbeOpensThePortOnlyWhenTheDeviceIsThere()
    {
        Assert.True(Board.Connect().isOpen);

        // With the variable cleared the searcher yields no entity, so no port is found.
        Environment.SetEnvironmentVariable("PNP_DEVICES", null);
        Assert.False(new IOContrl().isOpen);
    }

    [Fact]
    public void ProbeDuringARunClosesTheRunsPort()
    {
        // A device of its own: the rest of the interrupted run stays on its port.
        new Device("COM5");
        Environment.SetEnvironmentVariable("PNP_DEVICES", "Arduino Uno (COM5)|Arduino LLC");
        var io = new IOContrl();
        Assert.True(io.setITParameters(-70, 1, 250, 10));
        io.RunIT((sender, e) => { });

        Assert.True(io.isOpen);
        // The link's target is the pseudo terminal's slave path; no descriptor of this process may
        // still point at it after the probe.
        string pts = new FileInfo("COM5").LinkTarget;
        Assert.DoesNotContain(new DirectoryInfo("/proc/self/fd").GetFiles(), fd => fd.LinkTarget == pts);
    }

    [Theory]
    [InlineData("CV")]
    [InlineData("SWV")]
    [InlineData("IT")]
    [InlineData("DPV")]
    public void SendsTheDefaultSettings(string technique)
    {
        var io = Board.Connect();
        var (accepted, defaults, codes) = technique switch
        {
            "CV" => (io.setDefaultCVParm(), io.defaultCVParm, new byte[] { 0xA0, 0xA1 }),
            "SWV" => (io.setDefaultSWVParm(), io.defaultSWVParm, new byte[] { 0xA2, 0xA3 }),
            "IT" => (io.setDefaultITParm(), io.defaultITParm, new byte[] { 0xA4 }),
            _ => (io.setDefaultDPVParm(), io.deaultDPVParm, new byte[] { 0xA6, 0xA7 }),
        };
        Assert.True(accepted);
        // Each settings frame carries six values, so a technique's defaults span its codes in
        // order, and Take drops the trailing values that the defaults do not fill.
        Assert.Equal(defaults, codes.SelectMany(code => Board.Device.Settings[code]).Take(defaults.Length));
    }

    [Fact]
    public void SettingsFailWithoutDevice()
    {
        Environment.SetEnvironmentVariable("PNP_DEVICES", null);
        var io = new IOContrl();
        Assert.False(io.setDefaultCVParm());
        Assert.False(io.setDefaultSWVParm());
        Assert.False(io.setDefaultITParm());
        Assert.False(io.setDefaultDPVParm());
    }

    [Theory]
    [InlineData("CV")]
    [InlineData("SWV")]
    [InlineData("IT")]
    [InlineData("DPV")]
    public void RunCallsTheHandlerPerPointAndAtTheEnd(string technique)
    {
        var io = Board.Connect(technique);
        var calls = Board.RunWithHandler(io, technique);

        // For CV the expected points start at -20 mV, rise by 20 mV to the limit 30, then fall to
        // -40; every handler call but the last carries one of them.
        Assert.Equal(Board.Runs[technique].sweep, calls.SkipLast(1).Select(call => call.pair));
        Assert.All(calls.SkipLast(1), call => Assert.False(call.end));
        Assert.True(calls[^1].end);
    }

    [Fact]
    public void RunWithoutPointsCallsTheHandlerOnceAtTheEnd()
    {
        var io = Board.Connect();
        // A runtime of 0 s gives no points: the end frame comes alone.
        Assert.True(io.setITParameters(-70, 0, 250, 10));
        var calls = Board.RunWithHandler(io, "IT");
        Assert.True(Assert.Single(calls).end);

        // A second run with a new handler must not reach the first run's handler.
        Board.RunWithHandler(io, "IT");
        Assert.Single(calls);
    }
}
