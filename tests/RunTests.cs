using System;
using System.Threading;
using xenSTAT;
using Xunit;

public class RunTests
{
    [Theory]
    [InlineData("RunCV", "CV")]
    [InlineData("RunSWV", "SWV")]
    [InlineData("RunIT", "IT")]
    [InlineData("RunDPV", "DPV")]
    [InlineData("RunCV_old", "CV")]
    public void PollingRunHandsOnEachPointOnce(string run, string technique)
    {
        var io = Board.Connect(technique);
        for (int i = 0; i < 2; i++)
        {
            Board.Call(io, run);
            bool newPoints = false;
            // The run's end closes the port.
            var deadline = DateTime.Now.AddSeconds(10);
            while (io._isOpen && DateTime.Now < deadline)
            {
                newPoints |= io.GetReturnValue();
                Thread.Sleep(20);
            }
            newPoints |= io.GetReturnValue();

            Assert.True(newPoints);
            Assert.Equal(Board.Runs[technique].sweep[^1], io.returnValue);
            Assert.Equal(Board.Runs[technique].sweep, io.relList1);
        }
    }

    [Fact]
    public void RunCV2RaisesOnTestRunProcessPerPointAndAtTheEnd()
    {
        var io = Board.Connect("CV");
        int calls = 0;
        var done = new ManualResetEventSlim();
        io.OnTestRunProcess += () =>
        {
            calls++;
            if (io.isTestEnd)
                done.Set();
        };
        for (int i = 0; i < 2; i++)
        {
            calls = 0;
            done.Reset();
            io.RunCV2();
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            Thread.Sleep(100);
            Assert.Equal(Board.Runs["CV"].sweep.Length + 1, calls);
        }
    }

    [Fact]
    public void HandlerOfAFinishedRunIsNotCalledAgain()
    {
        var io = Board.Connect("CV");
        Board.Send(io, "SWV");
        var first = Board.RunWithHandler(io, "CV");
        int firstCalls = first.Count;

        var second = Board.RunWithHandler(io, "SWV");

        Assert.Equal(firstCalls, first.Count);
        Assert.Equal(Board.Runs["SWV"].sweep.Length + 1, second.Count);
    }
}
