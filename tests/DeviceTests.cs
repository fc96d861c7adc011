using System;
using System.Linq;
using xenSTAT;
using Xunit;

public class DeviceTests
{
    [Fact]
    public void ProbeOpensThePortOnlyWhenTheDeviceIsThere()
    {
        Assert.True(Board.Connect().isOpen);

        Environment.SetEnvironmentVariable("PNP_DEVICES", null);
        Assert.False(new IOContrl().isOpen);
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

        Assert.Equal(Board.Runs[technique].sweep, calls.SkipLast(1).Select(call => call.pair));
        Assert.All(calls.SkipLast(1), call => Assert.False(call.end));
        Assert.True(calls[^1].end);
    }
}
