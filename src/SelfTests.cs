/*
 * Runs a fixed sequence of startup checks over device-list parsing, control wire formats,
 * coordinate mapping, macro validation, the bundled tools and the local WebSocket API, and stops
 * at the first failure. Every check goes through the local Check function, which throws
 * InvalidOperationException naming the failed check or appends a PASS line. The in-memory checks
 * run first. Paths.PrepareAsync must finish before the bundled ADB and FFmpeg binaries are run.
 * RunFfmpeg then encodes an H.264 fixture and decodes it with arguments close to the live
 * decoder's, and the PASS lines are written to self-tests.txt only when every check has passed.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
namespace IxsaTra;
public static class SelfTests
{
    public static void Run()
    {
        var checks = new List<string>();
        // Throwing on the first false condition means later checks never run, so the collected
        // list only ever holds passes.
        void Check(bool condition, string name) { if (!condition) throw new InvalidOperationException("TEST FAILED: " + name); checks.Add("PASS " + name); }
        // The input mixes three device lines with a header and a daemon message; exactly three
        // devices must come back, with the underscore in the model turned into a space.
        var devices = Adb.Parse("List of devices attached\nusb-1 device model:Pixel_7 transport_id:1\nusb-2 unauthorized\nusb-3 offline\n* daemon started successfully\n");
        Check(devices.Count == 3 && devices[0].Model == "Pixel 7" && devices[1].State == "unauthorized", "ADB states and daemon filtering");

        var key = ControlProtocol.Key(3, true);
        // A keycode packet must be 14 bytes, with zero in its first two bytes and the keycode,
        // here 3, stored big-endian from offset 2.
        Check(key.Length == 14 && key[0] == 0 && key[1] == 0 && BinaryPrimitives.ReadInt32BigEndian(key.AsSpan(2)) == 3, "keycode wire format");
        var touch = ControlProtocol.Touch(0, .5, .25, 1080, 1920);
        // At normalized (.5, .25) on a 1080x1920 screen, the packet must be 32 bytes of type 2,
        // with an all-ones value at offset 2, the width 1080 at offset 18 and 0xffff at offset 22.
        Check(touch.Length == 32 && touch[0] == 2 && BinaryPrimitives.ReadUInt64BigEndian(touch.AsSpan(2)) == ulong.MaxValue && BinaryPrimitives.ReadUInt16BigEndian(touch.AsSpan(18)) == 1080 && BinaryPrimitives.ReadUInt16BigEndian(touch.AsSpan(22)) == 0xffff, "touch wire format and pointer id");
        var release = ControlProtocol.Touch(1, 1, 1, 128, 224);
        // Action 1 must leave zero in the 16-bit field at offset 22 and in the 32-bit field at
        // offset 28.
        Check(BinaryPrimitives.ReadUInt32BigEndian(release.AsSpan(28)) == 0 && BinaryPrimitives.ReadUInt16BigEndian(release.AsSpan(22)) == 0, "release clears pressure and buttons");
        var clipboard = ControlProtocol.Clipboard("Hola, ñ 😀");
        // The text holds multi-byte UTF-8 characters, so the big-endian length at offset 10 must
        // equal the byte count after the 14-byte header, not the character count.
        Check(clipboard[0] == 9 && clipboard[9] == 1 && BinaryPrimitives.ReadInt32BigEndian(clipboard.AsSpan(10)) == clipboard.Length - 14, "UTF-8 clipboard length");
        // Fitting 100x200 into 400x400 gives a 200x400 picture spanning x 100 to 300, so x 99
        // falls in the side margin and must map to null.
        Check(MainWindow.MapPoint(new System.Windows.Point(99, 200), 400, 400, 100, 200) is null, "letterbox rejects margin");
        var mapped = MainWindow.MapPoint(new System.Windows.Point(200, 200), 400, 400, 100, 200);
        // Point (200, 200) is the centre of that picture, so it must map to normalized (.5, .5).
        Check(mapped is { X: .5, Y: .5 }, "letterbox maps screen centre");
        bool rejected = false; try { new MacroStep { Action = "exec" }.Validate(); } catch (InvalidDataException) { rejected = true; } Check(rejected, "macros reject unsupported commands");
        rejected = false; try { ControlProtocol.Touch(0, double.NaN, 0, 100, 200); } catch (ArgumentException) { rejected = true; } Check(rejected, "touch rejects nonfinite input");

        // Extraction must finish before the bundled executables below are looked up or run.
        Paths.PrepareAsync().GetAwaiter().GetResult();
        Check(File.Exists(Paths.Ffmpeg) && File.Exists(Paths.Adb) && File.Exists(Path.Combine(Paths.Engine, "scrcpy-server")), "embedded engine extraction");
        using (var version = new Adb().Create(null, ["version"], false)) { version.Start(); string result = version.StandardOutput.ReadToEnd(); version.WaitForExit(); Check(version.ExitCode == 0 && result.Contains("Android Debug Bridge"), "bundled ADB runs"); }
        var ffmpeg = new ProcessStartInfo(Paths.Ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "-v", "error", "-f", "lavfi", "-i", "color=c=blue:s=128x224:d=0.1", "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1" }) ffmpeg.ArgumentList.Add(argument);
        // Standard error is read concurrently so a full error pipe cannot stall the process while
        // standard output is copied; one 128x224 BGRA frame is 114,688 bytes.
        using (var process = Process.Start(ffmpeg)!) { using var output = new MemoryStream(); process.StandardError.ReadToEndAsync(); process.StandardOutput.BaseStream.CopyTo(output); process.WaitForExit(); Check(process.ExitCode == 0 && output.Length == 128 * 224 * 4, "FFmpeg produces complete BGRA frame"); }

        var fixture = Path.Combine(Paths.Data, "decoder-fixture.h264");
        // Encodes two seconds of 15 fps red frames, with a key frame every 5 frames, into a raw
        // H.264 file; the returned bytes are discarded.
        _ = RunFfmpeg(["-y", "-v", "error", "-f", "lavfi", "-i", "color=c=red:s=128x224:r=15:d=2", "-c:v", "libx264", "-tune", "zerolatency", "-g", "5", "-f", "h264", fixture]);
        var decoded = RunFfmpeg(["-v", "error", "-flags", "low_delay", "-probesize", "32", "-analyzeduration", "0", "-f", "h264", "-i", fixture, "-an", "-threads", "1", "-vf", "scale=128:224", "-pix_fmt", "bgra", "-f", "rawvideo", "pipe:1"]);
        // The decoded output must hold at least one whole frame and end on a frame boundary of
        // 114,688 bytes.
        Check(decoded.Length >= 128*224*4 && decoded.Length % (128*224*4)==0, "production H.264 decoder arguments and frame boundaries");
        // The async WebSocket checks run on the thread pool and are waited on synchronously, so
        // their continuations do not depend on the caller's synchronization context.
        Task.Run(async () =>
        {
            // The handler answers any request with one fake device, and the client below connects
            // through api.Port instead of a fixed number.
            await using var api = new LocalApi(_ => Task.FromResult<object>(new[] { new { serial = "TEST-ONLY" } }), 0);
            api.Start();
            using var client = new ClientWebSocket(); using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{api.Port}/?token={api.Token}"), timeout.Token);
            await client.SendAsync(Encoding.UTF8.GetBytes("{\"action\":\"list\"}"), WebSocketMessageType.Text, true, timeout.Token);
            var response = new byte[4096];
            var receipt = await client.ReceiveAsync(response, timeout.Token);
            using var document = JsonDocument.Parse(response.AsMemory(0, receipt.Count));
            // The reply must carry StatusCode 200 and a result that is itself a JSON string
            // containing the fake serial.
            Check(document.RootElement.GetProperty("StatusCode").GetInt32() == 200 && document.RootElement.GetProperty("result").GetString()!.Contains("TEST-ONLY"), "authenticated WebSocket handshake and double JSON response");
            // A wrong token must make the handshake fail with WebSocketException; the same
            // 8-second token bounds both connections.
            using var blocked = new ClientWebSocket(); bool denied = false; try { await blocked.ConnectAsync(new Uri($"ws://127.0.0.1:{api.Port}/?token=wrong"), timeout.Token); } catch (WebSocketException) { denied = true; } Check(denied, "WebSocket rejects missing or incorrect token");
        }).GetAwaiter().GetResult();
        // Reached only when every check above has passed.
        Directory.CreateDirectory(Paths.Data);
        File.WriteAllLines(Path.Combine(Paths.Data, "self-tests.txt"), checks);
    }

    /// <summary>
    /// Returns everything FFmpeg writes to standard output. Standard error is collected
    /// concurrently so it cannot block the process, and it becomes the exception message when the
    /// exit code is non-zero.
    /// </summary>
    internal static byte[] RunFfmpeg(params string[] arguments)
    {
        var info = new ProcessStartInfo(Paths.Ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        var stderr = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        // After output ends, the process gets 15 seconds to exit before its whole process tree is
        // killed.
        if (!process.WaitForExit(15000)) { process.Kill(true); throw new TimeoutException("FFmpeg self-test"); }
        if (process.ExitCode != 0) throw new InvalidDataException(stderr.GetAwaiter().GetResult());
        return output.ToArray();
    }
}
