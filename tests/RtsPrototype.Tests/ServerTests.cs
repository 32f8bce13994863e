/*
 * Runs the game headless against an in-process RtsServer on a loopback port, or against a minimal
 * ASP.NET host that serves a version document and a snapshot, and checks live data sync and the
 * server command bridge end to end. Each test puts its host in a field and boots the game with
 * Boot, which writes the sync config and rereads the game data. It then polls with Until, because
 * the server answers in wall-clock time rather than in game frames. Dispose stops both hosts and
 * deletes the snapshot cache, so later tests get the game's own static data again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using UnityEngine;
using Xunit;

namespace RtsPrototype.Tests
{
    /// <summary>The game against the backend stand-in (stubs/RtsServer), started here on a free loopback port.</summary>
    public sealed class ServerTests : IDisposable
    {
        /// <summary>
        /// Set only by the tests that start an RtsServer; otherwise it stays null, which is why
        /// Dispose uses the null-conditional call.
        /// </summary>
        RtsServer.Server server;
        /// <summary>
        /// Built only by the sha256 test; its async disposal is waited on synchronously because
        /// IDisposable.Dispose cannot await.
        /// </summary>
        WebApplication fake;

        public void Dispose()
        {
            server?.Dispose();
            fake?.DisposeAsync().AsTask().Wait();
            // An installed snapshot stays in ThreeKingdomsGameData's statics: drop this test's cache and reload, so the
            // tests after this one run on the game's own data again.
            if (File.Exists(ThreeKingdomsGameData.CachePath)) File.Delete(ThreeKingdomsGameData.CachePath);
            ThreeKingdomsGameData.ReloadForDevelopment();
        }

        /// <summary>
        /// The version text is spliced into the JSON unescaped, so it must not contain quotes.
        /// Tests then compare ThreeKingdomsGameData.ContentVersion with that text to tell that this
        /// snapshot was installed.
        /// </summary>
        static string Snapshot(string version) =>
            "{\"schemaVersion\":\"v200\",\"contentVersion\":\"" + version + "\",\"heroes\":[{\"id\":1,\"code\":\"cao_cao\",\"factionId\":1,\"name\":\"Tào Tháo\"}],\"units\":[]}";

        static string SnapshotFile(string version)
        {
            // The file is written into a folder from Game.NewDataDir, and its path is handed to
            // RtsServer.Program.Start as the snapshot to publish.
            string file = Path.Combine(Game.NewDataDir(), "snapshot.json");
            File.WriteAllText(file, Snapshot(version));
            return file;
        }

        /// <summary>Boots with the saved LiveDataSyncConfig naming the server, when one is given. ThreeKingdomsGameData
        /// keeps its snapshot in statics across boots, so it is read again from this data folder before the first frame,
        /// whose Start runs the sync.</summary>
        static string Boot(string serverUrl, string data = null)
        {
            // With no folder given, a new one is made. Passing the folder returned by an earlier
            // Boot reboots on the same data, and with it the same cache.
            data ??= Game.NewDataDir();
            if (serverUrl != null)
            {
                // With a null url no config is written, so the sync has to learn the server some
                // other way, as the beacon in J56 does.
                Directory.CreateDirectory(Path.Combine(data, "GameData"));
                File.WriteAllText(Path.Combine(data, "GameData", "live_data_sync_config.json"), "{\"serverUrl\":\"" + serverUrl + "\"}");
            }
            Game.Boot(data, 0);
            ThreeKingdomsGameData.ReloadForDevelopment();
            return data;
        }

        /// <summary>Runs frames until done, for at most some seconds of wall time (the server answers in real time).</summary>
        static bool Until(Func<bool> done, double seconds = 15)
        {
            // The limit is on real seconds, not frames: each turn advances one frame and sleeps 1
            // ms so the server threads get time to answer. On timeout it returns false, which
            // callers pass to Assert.True.
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Game.Wait(1);
                Thread.Sleep(1);
            }
            return true;
        }

        [Fact]
        public void J54_AfterBootTheSnapshotTheServerPublishesIsInstalledAndCached()
        {
            server = RtsServer.Program.Start(0);
            // The expected version is read from the file the server actually publishes, so the
            // test does not depend on which snapshot the server ships.
            string published = File.ReadAllText(server.SnapshotPath);
            string version = JsonUtility.FromJson<ThreeKingdomsGameDataSnapshot>(published).contentVersion;
            Boot(server.Url);
            // Before the first frame's sync, the game's own data lacks this hero, so the later
            // Contains shows the snapshot was installed rather than that the hero was already
            // there.
            Assert.DoesNotContain(ThreeKingdomsGameData.GetHeroes(RtsFaction.Wei), h => h.name == "Quách Gia");
            // On failure the game's log is joined into the assertion message.
            Assert.True(Until(() => ThreeKingdomsGameData.ContentVersion == version), string.Join("\n", Game.Log));
            // The cached file must be byte-for-byte what the server published.
            Assert.Equal(published, File.ReadAllText(ThreeKingdomsGameData.CachePath));
            Assert.Equal("live-cache", ThreeKingdomsGameData.LoadedSource);
            Assert.Contains(ThreeKingdomsGameData.GetHeroes(RtsFaction.Wei), h => h.name == "Quách Gia");
        }

        [Fact]
        public void J55_ACommandQueuedOnTheServerIsRunAndItsStatusComesBack()
        {
            server = RtsServer.Program.Start(0, SnapshotFile("j55"));
            Boot(server.Url);
            // Some frames pass before the match starts; the instance id is then polled until the
            // server has registered this game.
            Game.Wait(10);
            Game.StartMatch();
            Assert.True(Until(() => server.Instances.Contains(RtsServerRuntimeBridge.InstanceId)));
            string command = server.Queue(RtsServerRuntimeBridge.InstanceId, "announcement", "Viện binh đã tới Tương Dương");
            // There are two waits: first the server marks the command completed, then the
            // announcement text appears on screen.
            Assert.True(Until(() => server.StatusOf(command) == "completed"));
            Assert.True(Until(() => Game.Shows("Viện binh đã tới Tương Dương")));
        }

        [Fact]
        public void J56_ABeaconOnTheLoopbackPointsLiveSyncAtTheServer()
        {
            server = RtsServer.Program.Start(0, SnapshotFile("j56"));
            Boot(null);
            // Before any beacon is heard, the sync points at its default address.
            Assert.Equal("http://127.0.0.1:5160", ThreeKingdomsLiveDataSync.Instance.ServerUrl);
            // Each boot of this test process leaves a listener on 5161 behind (the engine's reset runs no OnDestroy of the
            // game), and each datagram goes to one of them, so the server beacons again until this boot's listener hears.
            Assert.True(Until(() => { server.SendBeacon(); return ThreeKingdomsLiveDataSync.Instance.ServerUrl == server.Url; }));
            Assert.True(Until(() => ThreeKingdomsGameData.ContentVersion == "j56"));
        }

        [Fact]
        public async Task ASnapshotThatDoesNotMatchThePublishedSha256IsNotInstalled()
        {
            string snapshot = Snapshot("tampered");
            // Hashes the snapshot plus one trailing space, which gives a well-formed hex sha256
            // that cannot match the bytes actually served.
            string otherSha = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(snapshot + " ")));
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            fake = builder.Build();
            // Only the two paths the sync requests are mapped; the version document names the
            // version tampered with the wrong hash.
            fake.MapGet(ThreeKingdomsLiveDataSync.VersionPath, () => Results.Text("{\"publishedVersion\":\"tampered\",\"sha256\":\"" + otherSha + "\"}", "application/json"));
            fake.MapGet(ThreeKingdomsLiveDataSync.SnapshotPath, () => Results.Text(snapshot, "application/json"));
            await fake.StartAsync();

            // Urls.First holds the real address after the bind to port 0.
            Boot(fake.Urls.First());
            Assert.True(Until(() => Game.Logged("[LiveDataSync] sha256 mismatch")));
            Assert.NotEqual("tampered", ThreeKingdomsGameData.ContentVersion);
            Assert.False(File.Exists(ThreeKingdomsGameData.CachePath));
        }

        [Fact]
        public void AnUnchangedVersionIsNotFetchedAgain()
        {
            server = RtsServer.Program.Start(0, SnapshotFile("same"));
            string data = Boot(server.Url);
            Assert.True(Until(() => ThreeKingdomsGameData.ContentVersion == "same"));

            // This second boot is on the same folder, whose cache already has version same. The
            // sync should log up to date, and the server should count just one snapshot download.
            Boot(server.Url, data);
            Assert.True(Until(() => Game.Logged("[LiveDataSync] up to date • same")));
            Assert.Equal(1, server.SnapshotDownloads);
        }

        [Fact]
        public void AShutdownQuitsTheGameOnlyAfterItsCountdown()
        {
            server = RtsServer.Program.Start(0, SnapshotFile("shutdown"));
            Boot(server.Url);
            Assert.True(Until(() => server.Instances.Contains(RtsServerRuntimeBridge.InstanceId)));
            // The argument 2 is the countdown. Time.unscaledTime is sampled once the command is
            // logged, and the quit must come at least 1.99 seconds later, which allows for float
            // rounding.
            string command = server.Queue(RtsServerRuntimeBridge.InstanceId, "shutdown", "2");
            Assert.True(Until(() => Game.Logged("[ServerBridge] command shutdown")));
            float received = Time.unscaledTime;
            Assert.True(Until(() => Headless.QuitRequested));
            Assert.True(Time.unscaledTime - received >= 1.99f);
            Assert.Equal("completed", server.StatusOf(command));
        }

        [Fact]
        public void AShutdownThatMustSaveFirstKeepsTheGameRunningWhenTheSaveFails()
        {
            server = RtsServer.Program.Start(0, SnapshotFile("save"));
            Boot(server.Url);
            Assert.True(Until(() => server.Instances.Contains(RtsServerRuntimeBridge.InstanceId)));
            // With 0 save the shutdown must save first. The save fails, the server records failed,
            // and ten more frames confirm that no quit was requested.
            string command = server.Queue(RtsServerRuntimeBridge.InstanceId, "shutdown", "0 save");
            Assert.True(Until(() => server.StatusOf(command) == "failed"));
            Game.Wait(10);
            Assert.False(Headless.QuitRequested);
        }
    }
}
