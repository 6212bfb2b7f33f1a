// Stand-in for the Dorsarex service, which runs Xray and the TUN device on a
// user's machine: it answers the service's pipe, keeps running or stopped,
// refuses a start without a proxy outbound and prints what it got.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Dorsarex.Stubs;

public static class ServiceStub
{
    public static async Task Run(string pipeName, CancellationToken stop)
    {
        var running = false;
        while (!stop.IsCancellationRequested)
        {
            await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(stop);
            var line = await new StreamReader(pipe).ReadLineAsync(stop);
            var request = JsonNode.Parse(line ?? "{}") as JsonObject;
            JsonObject answer;
            switch (request?["command"]?.ToString())
            {
                case "start":
                    var outbounds = request["config"]?["outbounds"] as JsonArray;
                    var proxy = outbounds?.FirstOrDefault(o => o?["tag"]?.ToString() == "proxy");
                    if (proxy == null)
                    {
                        answer = new JsonObject { ["ok"] = false, ["error"] = "no proxy outbound" };
                        break;
                    }
                    var settings = proxy["settings"];
                    var server = (settings?["vnext"] ?? settings?["servers"])?[0];
                    var rules = (request["config"]!["routing"]?["rules"] as JsonArray)?.Count ?? 0;
                    Console.WriteLine($"service: start {server?["address"]}:{server?["port"]} ({proxy["protocol"]}), {rules} rules");
                    running = true;
                    answer = new JsonObject { ["ok"] = true, ["running"] = true };
                    break;
                case "stop":
                    Console.WriteLine("service: stop");
                    running = false;
                    answer = new JsonObject { ["ok"] = true, ["running"] = false };
                    break;
                case "status":
                    answer = new JsonObject { ["ok"] = true, ["running"] = running };
                    break;
                default:
                    answer = new JsonObject { ["ok"] = false, ["error"] = "unknown command" };
                    break;
            }
            await new StreamWriter(pipe) { AutoFlush = true }.WriteAsync(answer.ToJsonString() + "\n");
        }
    }
}
