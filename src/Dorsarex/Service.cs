/*
 * Sends commands to a separately running service over a local named pipe. Each call opens a new
 * connection, writes one JSON line, reads one JSON line back and then closes. Start sends the
 * built config along with its command, while Stop sends only its command. Every failure becomes a
 * ServiceException whose Text holds the translated key plus any detail from the service, and
 * MainWindow.CallService shows it. Failures include no pipe within one second, no reply within
 * thirty seconds, an unreadable reply or "ok" false.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Dorsarex;

/// <summary>A failed call to the service: key names its text, detail is the service's own error.</summary>
public class ServiceException(string key, string? detail = null) : Exception(detail ?? key)
{
    /// <summary>
    /// For example, key "serviceError" with detail "x" gives the translated text followed by ": x".
    /// </summary>
    public string Text { get; } = Localizer.Translate(key) + (detail != null ? ": " + detail : "");
}

// The Dorsarex service runs Xray; it takes one JSON line a command over a named pipe.
public static class Service
{
    public static string PipeName = "Dorsarex";
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(30);

    public static Task<bool> Start(JsonObject config) => Call(new JsonObject { ["command"] = "start", ["config"] = config });
    public static Task<bool> Stop() => Call(new JsonObject { ["command"] = "stop" });

    /// <summary>Sends a command; returns whether Xray runs.</summary>
    private static async Task<bool> Call(JsonObject command)
    {
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Waits at most one second for the pipe, then reports the service as down.
            await pipe.ConnectAsync(1000);
        }
        catch (Exception e) when (e is TimeoutException or IOException)
        {
            throw new ServiceException("serviceDown");
        }
        using var timeout = new CancellationTokenSource(AnswerTimeout);
        string? line;
        try
        {
            var writer = new StreamWriter(pipe) { AutoFlush = true };
            await writer.WriteAsync(command.ToJsonString() + "\n");
            // The reader and writer are not disposed; the pipe's using statement closes the
            // connection.
            line = await new StreamReader(pipe).ReadLineAsync(timeout.Token);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException)
        {
            throw new ServiceException("noAnswer");
        }
        // A null line means the pipe closed before a reply came.
        if (line == null) throw new ServiceException("noAnswer");
        JsonObject? answer;
        try
        {
            answer = JsonNode.Parse(line) as JsonObject;
        }
        catch (JsonException)
        {
            throw new ServiceException("badAnswer");
        }
        // The reply must be a JSON object with a boolean "ok". A missing or non-boolean value
        // counts as a bad answer.
        if (answer?["ok"] is not JsonValue ok || !ok.TryGetValue(out bool isOk)) throw new ServiceException("badAnswer");
        if (!isOk) throw new ServiceException("serviceError", answer["error"]?.ToString());
        // A missing or non-boolean "running" counts as not running.
        return answer["running"] is JsonValue r && r.TryGetValue(out bool running) && running;
    }
}
