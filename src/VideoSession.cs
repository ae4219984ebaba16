/*
 * Mirrors one Android device by running the scrcpy server over ADB and decoding its H.264 stream
 * with FFmpeg into WPF bitmaps. Start pushes the server, forwards a local TCP port to the device
 * socket, connects a video socket and then a control socket, reads the frame size and starts two
 * loops. FeedVideo copies each packet from the video socket to FFmpeg's input and, while
 * recording, to a file; ReadFrames turns each fixed-size BGRA frame from FFmpeg's output into a
 * frozen bitmap for the frame callback. Send serializes control packets, and DisposeAsync cancels
 * the shared token, closes sockets, kills processes and removes the forward and the pushed file.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
namespace IxsaTra;
public sealed class VideoSession(Adb adb, string serial, Action<System.Windows.Media.Imaging.BitmapSource> frame, Action<string> status) : IAsyncDisposable
{
    readonly CancellationTokenSource cancel = new();
    readonly SemaphoreSlim writeLock = new(1, 1);
    /// <summary>
    /// Eight hex digits shared by the scid argument and the forwarded socket name, so both refer to
    /// the same server instance.
    /// </summary>
    readonly string id = Random.Shared.Next(1, int.MaxValue).ToString("x8");
    TcpClient? video, control;
    Process? server, decoder;
    Task? reader, feeder;
    int port;
    string? remotePath;
    /// <summary>
    /// Last configuration packet seen; it is written ahead of the first key frame of a new
    /// recording.
    /// </summary>
    byte[]? configuration;
    FileStream? recording;
    /// <summary>
    /// Guards recording and awaitKey, which FeedVideo and the recording methods use from different
    /// threads.
    /// </summary>
    readonly object recordLock = new();
    bool disposed;
    /// <summary>
    /// Set by StartRecording and cleared once the first key frame is written, so a recording starts
    /// on a frame that decodes on its own.
    /// </summary>
    bool awaitKey;
    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>
    /// True only while the control socket reports connected and the session has not been cancelled.
    /// </summary>
    public bool Running => control?.Connected == true && !cancel.IsCancellationRequested;

    public async Task Start(int size, int fps)
    {
        await Paths.PrepareAsync();
        try
        {
            // Keeps only the first entry if the property holds a comma-separated list.
            string abi = (await adb.Run(serial, ["shell", "getprop", "ro.product.cpu.abi"], CancellationToken.None)).Split(',')[0].Trim();
            string source = AssetPackages.Find(Paths.Engine, $"scrcpy-server-{abi}", "scrcpy-server", "scrcpy-server.jar", "server.jar");
            // Any slash is removed from the file name before it is placed under /data/local/tmp.
            remotePath = "/data/local/tmp/ixsatra-" + Path.GetFileName(source).Replace("/", "");
            await adb.Run(serial, ["push", source, remotePath], CancellationToken.None, 180);
            // Used only if the forward reply has no parsable number; ORing 0x480 with a value up
            // to 0x77e gives a port from 1152 to 2047, and a draw of 5, for example, gives 1157.
            int fallback = 0x480 | new Random().Next(0, 0x77f);
            // With tcp:0, ADB picks the local port and prints it; the text after the last colon is
            // parsed, so a reply of "51234" yields port 51234.
            port = int.TryParse((await adb.Run(serial, ["forward", "tcp:0", $"localabstract:scrcpy_{id}"], CancellationToken.None)).Split(':').Last().Trim(), out int parsed) ? parsed : fallback;
            // With tunnel_forward=true the device listens and this side connects; the first
            // connection becomes video and the second control, and send_device_meta=false leaves
            // only the 12-byte codec header before packets.
            server = adb.Create(serial, ["shell", $"CLASSPATH={remotePath}", "app_process", "/", "com.genymobile.scrcpy.Server", "3.3.3", $"scid={id}", "log_level=error", "audio=false", "control=true", "tunnel_forward=true", "send_device_meta=false", $"max_size={size}", $"max_fps={fps}", "video_codec=h264"]);
            // The server's output is drained in the background so its pipes cannot fill.
            server.Start(); _ = DrainServer(server);
            await Task.Delay(700);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var dummy = new byte[1];
            // ADB accepts a forwarded connection even before the server is listening, so a socket
            // counts only once the server's single dummy byte arrives; failures retry every 100 ms
            // for up to 100 attempts or 15 seconds.
            for (int attempt = 0; video == null; attempt++)
            {
                var client = new TcpClient();
                try
                {
                    await client.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
                    await client.GetStream().ReadExactlyAsync(dummy, timeout.Token);
                    video = client;
                }
                catch (Exception) when (!timeout.IsCancellationRequested && attempt < 100)
                {
                    client.Dispose();
                    // Once the timeout fires, this delay or the next connect throws
                    // OperationCanceledException, which the final catch rethrows to the outer
                    // handler.
                    await Task.Delay(100, timeout.Token);
                }
                catch { client.Dispose(); throw; }
            }
            // NoDelay sends small control packets at once instead of batching them.
            control = new TcpClient { NoDelay = true };
            await control.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
            var meta = new byte[12];
            // The header's first four bytes are skipped; width and height follow as big-endian
            // 32-bit values.
            await video.GetStream().ReadExactlyAsync(meta, timeout.Token);
            Width = BinaryPrimitives.ReadInt32BigEndian(meta.AsSpan(4));
            Height = BinaryPrimitives.ReadInt32BigEndian(meta.AsSpan(8));
            if (Width <= 0 || Height <= 0) throw new InvalidDataException("Resolución de vídeo no válida");
            // Replies on the control socket are read and discarded, and only an error outside
            // disposal is reported.
            _ = DrainControl();
            decoder = new Process { StartInfo = new ProcessStartInfo(Paths.Ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            // Scaling to exactly Width x Height makes each output frame Width*Height*4 bytes,
            // matching ReadFrames' fixed read size; 1080x2400, for example, gives 10,368,000
            // bytes.
            foreach (var argument in new[] { "-hide_banner", "-v", "error", "-flags", "low_delay", "-probesize", "32", "-analyzeduration", "0", "-f", "h264", "-i", "pipe:0", "-an", "-vf", $"fps={fps},scale={Width}:{Height}", "-pix_fmt", "bgra", "-f", "rawvideo", "pipe:1" }) decoder.StartInfo.ArgumentList.Add(argument);
            try { if (!decoder.Start()) throw new EndOfStreamException("No se pudo iniciar el decodificador"); _ = decoder.StandardError.ReadToEndAsync(cancel.Token); }
            catch (Exception exception) { throw new InvalidOperationException("FFmpeg no puede iniciarse o está bloqueado por antivirus; descarga otra vez IxsaTra-Group-Control sin archivos fragmentados ni parciales.", exception); }
            // Both loops start only after the decoder is running, because each one uses its pipes.
            feeder = FeedVideo();
            reader = ReadFrames();
        }
        catch (OperationCanceledException)
        {
            // Any cancellation in the start sequence, including the 15-second timeout, ends up
            // here and reports the port that was tried.
            throw new InvalidOperationException($"Scrcpy no llegó a conectarse por {port}. Revisa USB Debugging, al dispositivo desbloqueado/autorizado y que REVISAR sincroniza IxsaTra-Group-Control en lugar de IxsaTra.APK.");
        }
    }
    async Task DrainServer(Process process)
    {
        // Both streams are read to the end before the exit code is checked; a non-zero exit
        // outside disposal is reported with at most 160 characters of standard output.
        try { var err = process.StandardError.ReadToEndAsync(cancel.Token); string output = await process.StandardOutput.ReadToEndAsync(cancel.Token); await err; if (!cancel.IsCancellationRequested && process.HasExited && process.ExitCode != 0) status("Servidor Android: " + output.Trim()[..Math.Min(160, output.Trim().Length)]); }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }
    async Task DrainControl()
    {
        try
        {
            var buffer = new byte[8192];
            while (await control!.GetStream().ReadAsync(buffer, cancel.Token) > 0) { }
        }
        catch (Exception) when (cancel.IsCancellationRequested) { }
        catch (Exception exception) { status("Control desconectado: " + exception.Message); }
    }
    async Task FeedVideo()
    {
        try
        {
            var network = video!.GetStream();
            // Each packet header holds an 8-byte flags-and-timestamp word and a 4-byte big-endian
            // length.
            var head = new byte[12];
            while (!cancel.IsCancellationRequested)
            {
                await network.ReadExactlyAsync(head, cancel.Token);
                ulong value = BinaryPrimitives.ReadUInt64BigEndian(head);
                uint length = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(8));
                // A zero-length packet or one over 16 MiB ends the loop through the error handler.
                if (length == 0 || length > 16 * 1024 * 1024) throw new InvalidDataException("Paquete de vídeo fuera de límites");
                var data = new byte[length];
                await network.ReadExactlyAsync(data, cancel.Token);
                // Bit 63 marks a codec configuration packet and bit 62 a key frame.
                if ((value & (1UL << 63)) != 0) configuration = data;
                // Packets are skipped while awaitKey is set; the first key frame written is
                // preceded by the stored configuration so the file decodes from its start.
                lock (recordLock) if (recording != null && (!awaitKey || ((value & (1UL << 62)) != 0))) { if (awaitKey && configuration != null) recording.Write(configuration); awaitKey = false; recording.Write(data); }
                // Every packet, including configuration, goes to the decoder, and the flush keeps
                // it from sitting in the pipe buffer.
                await decoder!.StandardInput.BaseStream.WriteAsync(data, cancel.Token);
                await decoder.StandardInput.BaseStream.FlushAsync(cancel.Token);
            }
        }
        catch (Exception) when (cancel.IsCancellationRequested) { }
        catch (Exception exception) { status("Vídeo interrumpido: " + exception.Message); }
        finally { try { decoder?.StandardInput.Close(); } catch { } }
    }
    async Task ReadFrames()
    {
        try
        {
            // One buffer of Width*Height*4 bytes is reused for every frame, and checked throws on
            // overflow instead of allocating a wrong size.
            byte[] bytes = new byte[checked(Width * Height * 4)];
            while (!cancel.IsCancellationRequested)
            {
                await decoder!.StandardOutput.BaseStream.ReadExactlyAsync(bytes, cancel.Token);
                // Freezing the bitmap lets the frame callback use it on another thread than this
                // loop.
                var image = System.Windows.Media.Imaging.BitmapSource.Create(Width, Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, bytes, Width * 4);
                image.Freeze(); frame(image);
            }
        }
        catch (Exception) when (cancel.IsCancellationRequested) { }
        catch (Exception exception) { status("Sin señal de vídeo: " + exception.Message); }
    }
    public async Task Send(byte[] packet, CancellationToken token = default)
    {
        // Fails at once if control is down; the lock keeps concurrent packets from interleaving on
        // the socket.
        if (!Running) throw new IOException("La sesión de control no está conectada.");
        await writeLock.WaitAsync(token);
        try { await control!.GetStream().WriteAsync(packet, token); } finally { writeLock.Release(); }
    }
    /// <summary>
    /// Any recording already open is closed first; CreateNew throws if the file exists, and
    /// awaitKey holds back writes until a key frame.
    /// </summary>
    public void StartRecording(string path) { lock (recordLock) { recording?.Dispose(); recording = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read); awaitKey = true; } }
    public void StopRecording() { lock (recordLock) { recording?.Dispose(); recording = null; } }
    public async ValueTask DisposeAsync()
    {
        // A second call returns at once; cancelling first lets the loops treat the errors caused
        // by closing sockets as a normal shutdown.
        if (disposed) return; disposed = true; cancel.Cancel();
        video?.Dispose(); control?.Dispose(); StopRecording();
        // Kill(true) ends each process along with its children, and errors from processes that
        // have already exited are ignored.
        foreach (var process in new[] { decoder, server }) { try { if (process != null && !process.HasExited) process.Kill(true); } catch { } }
        // Waits at most three seconds for the two loops before disposing the processes they read
        // from.
        try { await Task.WhenAll(new[] { reader, feeder }.OfType<Task>()).WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        decoder?.Dispose(); server?.Dispose();
        // Removes the port forward and then the pushed server file, ignoring ADB failures.
        if (port > 0) { try { await adb.Run(serial, ["forward", "--remove", "tcp:" + port], CancellationToken.None, 4); } catch { } }
        if (remotePath != null) { try { await adb.Run(serial, ["shell", "rm", "-f", remotePath], CancellationToken.None, 4); } catch { } }
    }
}
