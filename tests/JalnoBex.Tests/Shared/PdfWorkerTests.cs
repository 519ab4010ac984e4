/*
 * Tests the PDF worker protocol. PdfWorkerLoop.Run reads one-byte commands with int32 arguments,
 * drives an IPdfWorkerEngine, and answers each command with a status byte followed by a payload or
 * a message. PdfWorkerProtocol supplies the framing reads and writes, and PdfWorkerHost runs the
 * loop in a separate process. In-memory streams drive the loop with the PDFium engine or with a
 * fake whose page-size call succeeds, refuses or throws. One test starts the real server in worker
 * mode and compares its pixels with an in-process render.
 */
using JalnoBex.Isolation;
using JalnoBex.Pdf;
using JalnoBex.Server.Tools;

namespace JalnoBex.Tests.Shared;

public class PdfWorkerTests
{
    /// <summary>
    /// Page 1 is the 842 × 595 pt landscape page that every command below asks about.
    /// </summary>
    private static readonly byte[] Pdf = TestPdf.Create(2, "Worker", (595, 842), (842, 595));

    [Fact]
    public void Loop_AnswersOpenSizeProbeAndRender()
    {
        var input = Commands(s =>
        {
            // O sends the byte length then the PDF; S asks a page size; P probes the pixel size
            // and R renders, each with a page and a dpi.
            s.WriteByte((byte)'O'); PdfWorkerProtocol.WriteInt32(s, Pdf.Length); s.Write(Pdf);
            s.WriteByte((byte)'S'); PdfWorkerProtocol.WriteInt32(s, 1);
            s.WriteByte((byte)'P'); PdfWorkerProtocol.WriteInt32(s, 1); PdfWorkerProtocol.WriteInt32(s, 36);
            s.WriteByte((byte)'R'); PdfWorkerProtocol.WriteInt32(s, 1); PdfWorkerProtocol.WriteInt32(s, 36);
        });
        var output = new MemoryStream();

        Assert.Equal(0, PdfWorkerLoop.Run(input, output, new PdfiumWorkerEngine()));

        output.Position = 0;
        // Every answer starts with status 0; Open answers with the page count.
        Assert.Equal(0, output.ReadByte());
        Assert.Equal(2, PdfWorkerProtocol.ReadInt32(output));
        Assert.Equal(0, output.ReadByte());
        Assert.Equal((842f, 595f), (PdfWorkerProtocol.ReadSingle(output), PdfWorkerProtocol.ReadSingle(output)));
        Assert.Equal(0, output.ReadByte());
        // 842 × 36 / 72 = 421 and 595 × 36 / 72 = 297.5, reported as 298.
        Assert.Equal((421, 298), (PdfWorkerProtocol.ReadInt32(output), PdfWorkerProtocol.ReadInt32(output)));
        Assert.Equal(0, output.ReadByte());
        // R repeats the dimensions, and the rest of the stream is exactly width × height × 4 pixel
        // bytes.
        Assert.Equal((421, 298), (PdfWorkerProtocol.ReadInt32(output), PdfWorkerProtocol.ReadInt32(output)));
        Assert.Equal(421 * 298 * 4, output.Length - output.Position);
    }

    /// <summary>A refusal of the PDF answers 1, any other failure 2; the loop carries on.</summary>
    [Theory]
    [InlineData("rejected", 1)]
    [InlineData("unusable size", 1)]
    [InlineData("crash", 2)]
    public void Loop_ReportsFailuresWithTheirStatus(string behaviour, int status)
    {
        // No document is opened first; the fake answers PageSize regardless.
        var engine = new FakeEngine(behaviour);
        var input = Commands(s =>
        {
            s.WriteByte((byte)'P'); PdfWorkerProtocol.WriteInt32(s, 0); PdfWorkerProtocol.WriteInt32(s, 72);
            s.WriteByte((byte)'S'); PdfWorkerProtocol.WriteInt32(s, 0);
        });
        var output = new MemoryStream();

        Assert.Equal(0, PdfWorkerLoop.Run(input, output, engine));

        output.Position = 0;
        // The probe fails first: a refusal or an unusable size gives status 1, any other exception
        // status 2, and a non-empty message follows.
        Assert.Equal(status, output.ReadByte());
        Assert.NotEmpty(PdfWorkerProtocol.ReadMessage(output));
        // The size command then succeeds for the unusable case, because only the probe judged (0,
        // 842); the other behaviours fail again, which shows the loop kept going.
        Assert.Equal(behaviour == "unusable size" ? 0 : status, output.ReadByte());
        // The engine is disposed when the input ends.
        Assert.True(engine.Disposed);
    }

    [Fact]
    public void Loop_StopsOnAnUnknownCommand()
    {
        var engine = new FakeEngine("rejected");
        // An unknown command byte ends the loop with exit code 2, and the engine is still
        // disposed.
        Assert.Equal(2, PdfWorkerLoop.Run(new MemoryStream([(byte)'X']), new MemoryStream(), engine));
        Assert.True(engine.Disposed);
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(PdfWorkerProtocol.MaxMessageBytes + 1)]
    public void ReadMessage_RefusesAnInvalidLength(int length)
    {
        // Only the length prefix is written, so the InvalidDataException comes from the length
        // check itself.
        var stream = Commands(s => PdfWorkerProtocol.WriteInt32(s, length));
        Assert.Throws<InvalidDataException>(() => PdfWorkerProtocol.ReadMessage(stream));
    }

    [Fact]
    public void ReadInt32_SurfacesEndOfStream()
    {
        // Two bytes are too few for an int32, and the short read must surface as
        // EndOfStreamException.
        Assert.Throws<EndOfStreamException>(() => PdfWorkerProtocol.ReadInt32(new MemoryStream([1, 2])));
    }

    [Fact]
    public void Host_RendersThroughARealWorkerProcess()
    {
        // The server assembly next to the tests is started through dotnet in worker mode.
        var server = Path.Combine(AppContext.BaseDirectory, "JalnoBexServer.dll");
        var host = new PdfWorkerHost(new WorkerCommand("dotnet", [server, "--pdf-worker"]));
        // The id is kept so the test can check after disposal that the process ended.
        var pid = host.ProcessId;
        try
        {
            Assert.Equal(2, host.Open(Pdf));
            Assert.Equal((842f, 595f), host.PageSize(1));
            var (width, height) = host.Probe(1, 100);
            using var pixels = PixelBuffer.Create(width, height);
            // The worker writes straight into the buffer memory at Scan0, sized from Probe.
            host.Render(1, 100, width, height, pixels.Scan0, pixels.Length);

            using var doc = new PdfiumRenderer().Open(Pdf);
            using var local = doc.Render(1, 100);
            Assert.True(pixels.AsSpan().SequenceEqual(local.AsSpan()));
            // A refusal leaves the worker running.
            var refused = Assert.Throws<PdfWorkerException>(() => host.PageSize(5));
            Assert.Equal(WorkerFailure.Rejected, refused.Failure);
            Assert.False(host.HasExited);
        }
        finally
        {
            // A second Dispose must not throw.
            host.Dispose();
            host.Dispose();
        }

        using var process = TryGet(pid);
        // Either the process is already gone, because GetProcessById threw ArgumentException, or
        // it must exit within five seconds.
        Assert.True(process is null || process.WaitForExit(5000));
    }

    private static System.Diagnostics.Process? TryGet(int pid)
    {
        try { return System.Diagnostics.Process.GetProcessById(pid); }
        catch (ArgumentException) { return null; }
    }

    private static MemoryStream Commands(Action<Stream> write)
    {
        var stream = new MemoryStream();
        write(stream);
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Open always reports one page, and Render is never reached in these tests.
    /// </summary>
    private sealed class FakeEngine(string behaviour) : IPdfWorkerEngine
    {
        public bool Disposed { get; private set; }

        public int Open(byte[] pdf) => 1;

        public (float Width, float Height) PageSize(int page) => behaviour switch
        {
            "rejected" => throw new PdfRejectedByEngineException("Refused."),
            "unusable size" => (0f, 842f),
            _ => throw new InvalidOperationException("Engine broke."),
        };

        public RenderedPage Render(int page, int dpi) => throw new InvalidOperationException("Not rendered in these tests.");

        public void Dispose() => Disposed = true;
    }
}
