/*
 * Checks which Plug and Play entity IOContrl takes as the device and how it splits the entity's
 * name.
 */
using System;
using xenSTAT;
using Xunit;

// IOContrl keeps static state and the tests set PNP_DEVICES in-process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DiscoveryTests
{
    [Fact]
    public void FindsTheFirstArduinoOnACommPort()
    {
        Environment.SetEnvironmentVariable("PNP_DEVICES",
            "USB Root Hub|Standard;Communications Port (COM1)|Standard;Arduino Uno (COM3)|Arduino LLC;Arduino Mega (COM4)|Arduino LLC");
        var io = new IOContrl();
        Assert.Equal("COM3", io.comName);
        Assert.Equal("Arduino Uno ", io.comDes);

        // The same object answers null once the variable is cleared, so both values are looked up
        // again on each read.
        Environment.SetEnvironmentVariable("PNP_DEVICES", null);
        Assert.Null(io.comName);
        Assert.Null(io.comDes);
    }
}
