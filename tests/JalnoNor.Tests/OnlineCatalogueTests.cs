/*
 * Runs the three online material catalogues against a local server process and checks listing,
 * downloading, and refusal of unreadable maps. A temp folder gets one readable material, Brick,
 * and one whose colour file is text. A free loopback port is found, OnlineServer.exe is started
 * under mono with the folder and port, and each provider's URL preference is pointed at it. The
 * catalogue is refreshed until it lists without errors, each provider's Brick is fetched and
 * compared pixel for pixel, and Broken must fail without being cached. The finally block restores
 * the config variable, deletes the preferences, and kills the server even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using JalnoNor.PBR;
using UnityEngine;
using Xunit;

public class OnlineCatalogueTests
{
    /// <summary>
    /// Order matters: index 0 is the JalnoNor materials URL, 1 ambientCG and 2 Poly Haven, matching
    /// the preferences set in the test; all three are deleted in finally.
    /// </summary>
    static readonly string[] UrlKeys = { JalnoNorMaterialsProvider.UrlKey, AmbientCgProvider.UrlKey, PolyHavenProvider.UrlKey };

    /// <summary>Runs frames of the engine's loop until done says so, for at most 30 seconds.</summary>
    static void RunUntil(Func<bool> done)
    {
        MethodInfo frame = typeof(PlayerLoopHost).GetMethod("RunFrame", BindingFlags.NonPublic | BindingFlags.Static);
        var clock = Stopwatch.StartNew();
        // The condition is checked before each frame, so a condition that is already true runs no
        // frames; after 30 seconds the loop simply returns and leaves the failure to the caller's
        // assertions.
        while (!done() && clock.Elapsed.TotalSeconds < 30)
        {
            frame.Invoke(null, null);
            // The short sleep lets work on other threads, such as the downloads, progress between
            // frames.
            System.Threading.Thread.Sleep(5);
        }
    }

    [Fact]
    public void EachCatalogueListsTheFolderAndItsDownloadGivesTheMapsBack()
    {
        string root = Path.Combine(Path.GetTempPath(), "jalnonor-online-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "materials", "Brick"));
        Directory.CreateDirectory(Path.Combine(root, "materials", "Broken"));
        var color = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        // Each of the 16 pixels gets a distinct colour, so a pixel-exact comparison catches
        // swapped or flipped data; for example i = 5 is pixel (1, 1) with colour (80, 215, 40,
        // 255).
        for (int i = 0; i < 16; i++) color.SetPixel(i % 4, i / 4, new Color32((byte)(i * 16), (byte)(255 - i * 8), 40, 255));
        File.WriteAllBytes(Path.Combine(root, "materials", "Brick", "Brick_Color.png"), color.EncodeToPNG());
        File.WriteAllBytes(Path.Combine(root, "materials", "Brick", "Brick_Roughness.png"), color.EncodeToPNG());
        // Text with a .png name, so Broken's only map cannot be decoded.
        File.WriteAllText(Path.Combine(root, "materials", "Broken", "Broken_Color.png"), "not a picture");
        // Binding to port 0 makes the system pick a free port; the listener is stopped so the
        // server process can bind that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string site = "http://127.0.0.1:" + port;
        var server = Process.Start(new ProcessStartInfo("mono", "'" + Path.Combine(ProgramFolder.Root, "OnlineServer.exe") + "' '" + root + "' " + port) { UseShellExecute = false });
        // The caller's value is kept so finally can put it back.
        string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var go = new GameObject("online");
        try
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            PlayerPrefs.SetString(UrlKeys[0], site + "/jalnonor-materials/catalog.json");
            PlayerPrefs.SetString(UrlKeys[1], site + "/ambientcg");
            PlayerPrefs.SetString(UrlKeys[2], site + "/polyhaven");
            var catalog = go.AddComponent<OnlineMaterialCatalog>();
            var downloader = go.AddComponent<OnlineMaterialDownloader>();
            downloader.catalog = catalog;
            catalog.enabledByUser = true;
            // Up to 50 tries: each refresh runs until loading ends, and a try with errors waits
            // 200 ms, giving the server about ten seconds plus frame time to start.
            for (int tries = 0; tries < 50 && (catalog.assets.Count == 0 || catalog.errors.Count > 0); tries++)
            {
                catalog.Refresh();
                RunUntil(() => !catalog.loading);
                if (catalog.errors.Count > 0) System.Threading.Thread.Sleep(200);   // the server is still starting
            }

            // Each provider lists 2 assets, one for each of the Brick and Broken folders.
            Assert.Equal("JalnoNor Materials 2, ambientCG 2, Poly Haven 2", catalog.StatusLine());
            var bricks = catalog.Search("Brick", "");
            // One Brick per provider.
            Assert.Equal(3, bricks.Count);
            foreach (OnlineAsset brick in bricks)
            {
                OnlineMaterialSet set = null;
                string error = null;
                downloader.Fetch(brick, "1K", s => set = s, e => error = e);
                RunUntil(() => !downloader.busy);

                Assert.True(set != null, brick.provider + ": " + error);
                // The downloaded albedo must match the written PNG exactly, and the roughness file
                // must also reach its channel.
                Assert.Equal(color.GetPixels32(), set.Map(PaintChannel.Albedo).GetPixels32());
                Assert.True(set.Has(PaintChannel.Rough), brick.provider);
            }
            // Restricting to the JalnoNor provider and taking the first result selects a single
            // Broken asset.
            OnlineAsset broken = catalog.Search("Broken", JalnoNorMaterialsProvider.ProviderName)[0];
            string refusal = null;
            // No success callback is passed, since only the error is expected.
            downloader.Fetch(broken, "1K", null, e => refusal = e);
            RunUntil(() => !downloader.busy);
            Assert.Equal("None of the downloaded maps could be read.", refusal);
            // A failed fetch leaves nothing in the cache at 1K.
            Assert.False(downloader.IsCached(broken, "1K"));
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(go);
            typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);
            foreach (string key in UrlKeys) PlayerPrefs.DeleteKey(key);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            server.Kill();
            server.WaitForExit();
        }
    }
}
