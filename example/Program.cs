// Finds the potentiostat, sends CV settings and prints each potential/current pair of the run.
using System;
using System.Threading;
using xenSTAT;

var io = new IOContrl();
if (io.comName == null)
{
    Console.WriteLine("No device found.");
    return 1;
}
Console.WriteLine($"Found {io.comDes}on {io.comName}");

// initE 0 mV, highE 200 mV, lowE -200 mV, scan rate 100, 3 segments, step 40 mV, Rtial 100.
if (!io.setCVParameters(0, 200, -200, 100, 3, 40, 100))
{
    Console.WriteLine("The device refused the CV settings.");
    return 1;
}
var done = new ManualResetEventSlim();
io.RunCV((sender, e) =>
{
    if (io.isTestEnd)
        done.Set();
    else
        Console.WriteLine($"{io.returnValue[0]}\t{io.returnValue[1]}");
});
done.Wait();
Console.WriteLine("CV run ended.");
return 0;
