/*
 * Tests the ways IOContrl hands on a run's points: polling with GetReturnValue, the
 * OnTestRunProcess event, per-run handlers, and the *All methods that return the whole list. Runs
 * are repeated, so each later run must start cleanly after the one before has ended.
 */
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
        // On the second pass relList1 must hold only the new run's pairs, not those of both runs.
        for (int i = 0; i < 2; i++)
        {
            Board.Call(io, run);
            bool newPoints = false;
            // The run's end closes the port.
            for (int wait = 0; io._isOpen && wait < 500; wait++)
            {
                newPoints |= io.GetReturnValue();
                Thread.Sleep(20);
            }
            // One more poll after the port closes collects any points that arrived after the
            // loop's last poll.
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
        var ended = new AutoResetEvent(false);
        io.OnTestRunProcess += () =>
        {
            calls++;
            if (io.isTestEnd)
                ended.Set();
        };
        for (int i = 0; i < 2; i++)
        {
            calls = 0;
            io.RunCV2();
            Assert.True(ended.WaitOne(TimeSpan.FromSeconds(10)));
            // There is one call per point plus one for the end notice, counted afresh on each
            // pass.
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

        // The first run's list keeps its count, so its handler is not called during the SWV run.
        Assert.Equal(firstCalls, first.Count);
        Assert.Equal(Board.Runs["SWV"].sweep.Length + 1, second.Count);
    }

    [Fact]
    public void RunStartedFromTheEndNoticeGetsEveryPoint()
    {
        var io = Board.Connect("CV");
        int secondCalls = 0;
        var ended = new ManualResetEventSlim();
        io.RunCV((sender, e) =>
        {
            // A run started inside the end notice must still deliver all of its points and its own
            // end.
            if (io.isTestEnd)
                io.RunCV((sender2, e2) =>
                {
                    secondCalls++;
                    if (io.isTestEnd)
                        ended.Set();
                });
        });
        Assert.True(ended.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(Board.Runs["CV"].sweep.Length + 1, secondCalls);
    }

    [Theory]
    [InlineData("CV")]
    [InlineData("SWV")]
    [InlineData("IT")]
    [InlineData("DPV")]
    public void RunAllReturnsEveryPoint(string technique)
    {
        for (int i = 0; i < 3; i++)
        {
            // relList1 is kept across *All runs, so each run gets its own IOContrl.
            var io = Board.Connect(technique);
            Board.Call(io, "Run" + technique + "All");
            Assert.Equal(Board.Runs[technique].sweep, io.getReturnList());
        }
    }
}
