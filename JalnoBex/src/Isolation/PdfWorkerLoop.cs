namespace JalnoBex.Isolation;

using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using JalnoBex.Pdf;

/// <summary>
/// The worker end of the pipe: reads the commands <see cref="PdfWorkerHost"/> sends and
/// answers each with a status byte and its body.
/// </summary>
internal static class PdfWorkerLoop
{
    private const byte StatusOk = 0;
    private const byte StatusRejected = 1;
    private const byte StatusFailed = 2;

    /// <returns>0 when the input ended; 1 when the pipe broke; 2 on an unknown command.</returns>
    public static int Run(Stream input, Stream output, IPdfWorkerEngine engine)
    {
        using (engine)
        {
            try
            {
                int command;
                while ((command = input.ReadByte()) >= 0)
                {
                    try
                    {
                        if (!Answer(command, input, output, engine))
                        {
                            return 2;
                        }
                    }
                    catch (Exception ex) when (ex is not IOException)
                    {
                        // The status byte is written only once the work is done, so a failure
                        // still finds the pipe at the start of an answer.
                        output.WriteByte(ex is PdfRejectedByEngineException or PdfRejectedException ? StatusRejected : StatusFailed);
                        PdfWorkerProtocol.WriteMessage(output, ex.Message);
                    }

                    output.Flush();
                }

                return 0;
            }
            catch (IOException)
            {
                // The host has gone or closed the pipe midway.
                return 1;
            }
        }
    }

    /// <returns>False for a command this loop does not know.</returns>
    private static bool Answer(int command, Stream input, Stream output, IPdfWorkerEngine engine)
    {
        switch (command)
        {
            case 'O':
            {
                var pdf = new byte[PdfWorkerProtocol.ReadInt32(input)];
                input.ReadExactly(pdf, 0, pdf.Length);
                int pageCount = engine.Open(pdf);
                output.WriteByte(StatusOk);
                PdfWorkerProtocol.WriteInt32(output, pageCount);
                return true;
            }

            case 'S':
            {
                var (width, height) = engine.PageSize(PdfWorkerProtocol.ReadInt32(input));
                output.WriteByte(StatusOk);
                PdfWorkerProtocol.WriteSingle(output, width);
                PdfWorkerProtocol.WriteSingle(output, height);
                return true;
            }

            case 'P':
            {
                int page = PdfWorkerProtocol.ReadInt32(input);
                int dpi = PdfWorkerProtocol.ReadInt32(input);
                // The size a render would get, without rendering.
                var (width, height) = engine.PageSize(page);
                var (pixelWidth, pixelHeight) = RenderGuard.PixelSize(new SizeF(width, height), dpi);
                output.WriteByte(StatusOk);
                PdfWorkerProtocol.WriteInt32(output, pixelWidth);
                PdfWorkerProtocol.WriteInt32(output, pixelHeight);
                return true;
            }

            case 'R':
            {
                int page = PdfWorkerProtocol.ReadInt32(input);
                int dpi = PdfWorkerProtocol.ReadInt32(input);
                using var rendered = engine.Render(page, dpi);
                output.WriteByte(StatusOk);
                PdfWorkerProtocol.WriteInt32(output, rendered.Width);
                PdfWorkerProtocol.WriteInt32(output, rendered.Height);
                // Rows top-down and packed: the page's own stride may carry padding.
                var row = new byte[rendered.Width * 4];
                for (int y = 0; y < rendered.Height; y++)
                {
                    Marshal.Copy(rendered.Pixels + y * rendered.Stride, row, 0, row.Length);
                    output.Write(row, 0, row.Length);
                }

                return true;
            }

            default:
                return false;
        }
    }
}
