/*
 * Entry point that opens raw PDF bytes as a disposable document.
 */
namespace JalnoBex.Pdf;

public interface IPdfRenderer
{
    IPdfDoc Open(byte[] pdf);
}
