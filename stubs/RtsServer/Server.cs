// Stand-in for the game's backend server, written from what the client classes send and read: ThreeKingdomsLiveDataSync
// (published version, snapshot), RtsServerRuntimeBridge (heartbeat, command status; payloads in RtsServerTypes.cs) and
// RtsLanDiscoveryV1 (the UDP beacon). The paths are theirs. Every reply comes from this server's state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RtsPrototype;

namespace RtsServer
{
    /// <summary>A running server: HTTP on 127.0.0.1, the published snapshot file, the instances that sent
    /// heartbeats and the commands queued for them.</summary>
    public sealed class Server : IDisposable
    {
        /// <summary>Mirror of PublishedGameDataVersion (LiveDataSyncConfig.cs), whose file does not compile without Unity.</summary>
        sealed class PublishedGameDataVersion { public string schemaVersion, publishedVersion, lastPublishedUtc, sha256; }

        sealed class Instance
        {
            public RtsServerHeartbeatPayload Heartbeat;
            public DateTime SeenUtc;
            public RtsServerCommandStatusPayload LastStatus;
        }

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        readonly WebApplication app;
        readonly object gate = new object();
        readonly Dictionary<string, Instance> instances = new Dictionary<string, Instance>();
        /// <summary>One entry per command and addressee; status "queued" until a heartbeat hands it out.</summary>
        readonly List<RtsServerControlCommand> commands = new List<RtsServerControlCommand>();
        int snapshotDownloads;

        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port;
        public string SnapshotPath { get; }
        /// <summary>Times the snapshot was served.</summary>
        public int SnapshotDownloads { get { lock (gate) return snapshotDownloads; } }
        public string[] Instances { get { lock (gate) return instances.Keys.ToArray(); } }

        public Server(int port, string snapshotPath)
        {
            SnapshotPath = Path.GetFullPath(snapshotPath ?? Path.Combine(AppContext.BaseDirectory, "three_kingdoms_snapshot.json"));
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            app = builder.Build();
            app.MapGet("/api/gamedata/version", () => Reply(Published()));
            app.MapGet("/api/gamedata/snapshot", () =>
            {
                byte[] bytes = File.ReadAllBytes(SnapshotPath);
                lock (gate) snapshotDownloads++;
                return Results.Bytes(bytes, "application/json");
            });
            app.MapPost("/api/runtime/heartbeat", async (HttpRequest request) => Reply(Heartbeat(await Read<RtsServerHeartbeatPayload>(request))));
            app.MapPost("/api/runtime/command-status", async (HttpRequest request) => Reply(CommandStatus(await Read<RtsServerCommandStatusPayload>(request))));
            app.StartAsync().GetAwaiter().GetResult();
            Port = new Uri(app.Urls.First()).Port;
        }

        static async Task<T> Read<T>(HttpRequest request) => await JsonSerializer.DeserializeAsync<T>(request.Body, Json);
        static IResult Reply(object value) => value == null ? Results.BadRequest() : Results.Text(JsonSerializer.Serialize(value, value.GetType(), Json), "application/json");

        /// <summary>Read from the file on every request, so replacing the file publishes a new version.</summary>
        PublishedGameDataVersion Published()
        {
            byte[] bytes = File.ReadAllBytes(SnapshotPath);
            using var doc = JsonDocument.Parse(bytes);
            string Field(string name) => doc.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
            return new PublishedGameDataVersion
            {
                schemaVersion = Field("schemaVersion"),
                publishedVersion = Field("contentVersion"),
                lastPublishedUtc = File.GetLastWriteTimeUtc(SnapshotPath).ToString("o"),
                sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            };
        }

        RtsServerHeartbeatResponse Heartbeat(RtsServerHeartbeatPayload beat)
        {
            if (string.IsNullOrEmpty(beat?.instanceId)) return null;
            lock (gate)
            {
                if (!instances.TryGetValue(beat.instanceId, out var instance))
                {
                    instances[beat.instanceId] = instance = new Instance();
                    Console.WriteLine("instance " + beat.instanceId + " • " + beat.serverName + " • " + beat.status);
                }
                instance.Heartbeat = beat;
                instance.SeenUtc = DateTime.UtcNow;
                var handed = commands.Where(c => c.instance_id == beat.instanceId && c.status == "queued").ToArray();
                foreach (var c in handed) c.status = "sent";
                return new RtsServerHeartbeatResponse
                {
                    ok = true,
                    serverUtc = DateTime.UtcNow.ToString("o"),
                    commands = handed,
                };
            }
        }

        RtsServerCommandStatusPayload CommandStatus(RtsServerCommandStatusPayload status)
        {
            if (string.IsNullOrEmpty(status?.commandUuid) || string.IsNullOrEmpty(status.instanceId)) return null;
            lock (gate)
            {
                if (!instances.TryGetValue(status.instanceId, out var instance)) instances[status.instanceId] = instance = new Instance();
                instance.LastStatus = status;
                foreach (var c in commands.Where(c => c.command_uuid == status.commandUuid && c.instance_id == status.instanceId)) c.status = status.status;
            }
            Console.WriteLine("status " + status.commandUuid + " • " + status.instanceId + " • " + status.status + " • " + (string.IsNullOrEmpty(status.reason) ? status.message : status.reason));
            return status;
        }

        /// <summary>Queues a command for one instance, or with "*" for every instance known now. announcement: arg is the
        /// message; shutdown: arg is "SECONDS [save]"; save: no arg. Returns the command's uuid, or null when no instance
        /// matches.</summary>
        public string Queue(string target, string kind, string arg = null)
        {
            string[] words = (arg ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string uuid = Guid.NewGuid().ToString();
            lock (gate)
            {
                var to = target == "*" ? instances.Keys.ToArray() : instances.ContainsKey(target) ? new[] { target } : Array.Empty<string>();
                foreach (string id in to)
                    commands.Add(new RtsServerControlCommand
                    {
                        command_uuid = uuid,
                        instance_id = id,
                        command_type = kind,
                        status = "queued",
                        countdown_seconds = kind == "shutdown" && words.Length > 0 && int.TryParse(words[0], out int s) ? s : 0,
                        save_before = kind == "shutdown" && words.Contains("save") ? 1 : 0,
                        payload_json = kind == "announcement" ? JsonSerializer.Serialize(new RtsServerAnnouncementPayload { message = arg }, Json) : "",
                    });
                return to.Length > 0 ? uuid : null;
            }
        }

        /// <summary>The last status of a command: "queued", "sent", or what an instance reported.</summary>
        public string StatusOf(string commandUuid)
        {
            lock (gate) return commands.LastOrDefault(c => c.command_uuid == commandUuid)?.status;
        }

        /// <summary>The beacon of RtsLanDiscoveryV1: MT_RTS_SERVER_V1|host|port, to UDP 5161 on the loopback.</summary>
        public void SendBeacon()
        {
            using var udp = new UdpClient();
            byte[] beacon = Encoding.UTF8.GetBytes("MT_RTS_SERVER_V1|" + Dns.GetHostName() + "|" + Port);
            udp.Send(beacon, beacon.Length, new IPEndPoint(IPAddress.Loopback, 5161));
        }

        /// <summary>One operator line; false for quit.</summary>
        public bool Operate(string line, TextWriter output)
        {
            string[] w = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            switch (w[0])
            {
                case "command" when w.Length >= 3:
                    string uuid = Queue(w[1], w[2], w.Length > 3 ? w[3] : null);
                    output.WriteLine(uuid != null ? "queued " + uuid : "no instance " + w[1]);
                    break;
                case "beacon":
                    SendBeacon();
                    output.WriteLine("beacon sent to 127.0.0.1:5161");
                    break;
                case "version":
                    var v = Published();
                    output.WriteLine(v.publishedVersion + " • sha256 " + v.sha256 + " • " + SnapshotPath + " • served " + SnapshotDownloads + "x");
                    break;
                case "instances":
                    lock (gate)
                        foreach (var (id, i) in instances)
                        {
                            var h = i.Heartbeat;
                            output.WriteLine(id + " • " + (h == null ? "no heartbeat" : h.serverName + " • " + h.status + " • " + h.gameMode + " • units " + h.totalUnits
                                + " • buildings " + h.totalBuildings + " • data " + h.metadata?.gameDataVersion + " • seen " + (int)(DateTime.UtcNow - i.SeenUtc).TotalSeconds + "s ago")
                                + (i.LastStatus == null ? "" : " • last status " + i.LastStatus.commandUuid + " " + i.LastStatus.status));
                        }
                    break;
                case "quit": return false;
                default:
                    output.WriteLine("commands: command <instanceId|*> announcement TEXT | command <instanceId|*> save | command <instanceId|*> shutdown SECONDS [save] | instances | version | beacon | quit");
                    break;
            }
            return true;
        }

        /// <summary>Returns once Stop, Ctrl+C or SIGTERM has stopped the server.</summary>
        public void WaitForShutdown() => app.WaitForShutdown();
        public void Stop() => app.Lifetime.StopApplication();

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
