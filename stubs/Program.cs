// Starts the stand-ins: the Dorsarex service on its pipe and the transfer
// server on 127.0.0.1:8787; Ctrl+C ends them.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dorsarex.Stubs;

public static class Program
{
    public static async Task Main()
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        using var transfer = TransferStub.Start("http://127.0.0.1:8787/dorsarex/transfer/");
        Console.WriteLine("service: pipe Dorsarex; transfer: http://127.0.0.1:8787/dorsarex/transfer/");
        try
        {
            await ServiceStub.Run("Dorsarex", stop.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
