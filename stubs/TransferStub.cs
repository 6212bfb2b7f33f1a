// Stand-in for the transfer server that keeps a device's encrypted settings
// for another: PUT /dorsarex/transfer/{id} keeps the body (409 while the id
// is taken), GET gives it once and forgets it (404 when missing or older
// than 10 minutes).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Dorsarex.Stubs;

public static class TransferStub
{
    static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>Serves on prefix, such as http://127.0.0.1:8787/dorsarex/transfer/, until the listener stops.</summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var kept = new ConcurrentDictionary<string, (byte[] Body, DateTime At)>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var id = ctx.Request.Url!.AbsolutePath.TrimEnd('/').Split('/')[^1];
                var fresh = kept.TryGetValue(id, out var entry) && DateTime.UtcNow - entry.At < Lifetime;
                if (ctx.Request.HttpMethod == "PUT")
                {
                    if (fresh)
                    {
                        ctx.Response.StatusCode = 409;
                    }
                    else
                    {
                        using var body = new MemoryStream();
                        await ctx.Request.InputStream.CopyToAsync(body);
                        kept[id] = (body.ToArray(), DateTime.UtcNow);
                        Console.WriteLine($"transfer: kept {id}, {body.Length} bytes");
                    }
                }
                else if (ctx.Request.HttpMethod == "GET" && kept.TryRemove(id, out entry) && fresh)
                {
                    Console.WriteLine($"transfer: gave {id}");
                    await ctx.Response.OutputStream.WriteAsync(entry.Body);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
