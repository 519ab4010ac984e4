/*
 * Contract for a disposable engine that opens PDF bytes, reports page sizes and renders pages at a
 * chosen DPI.
 */
namespace JalnoBex.Isolation;

internal interface IPdfWorkerEngine : IDisposable
{
    int Open(byte[] pdf);

    (float Width, float Height) PageSize(int page);

    RenderedPage Render(int page, int dpi);
}
