/*
 * Opens each PDF in its own worker process and turns the worker's replies into page counts, page
 * sizes and rendered pixels. IsolatedPdfRenderer starts a PdfWorkerHost and hands it to an
 * IsolatedPdfDoc, which owns it from then on and disposes it when the document is disposed. Worker
 * errors become PdfRejectedException, while failures to start the worker are reported as an
 * InvalidOperationException.
 */
using System.ComponentModel;
using System.Drawing;
using JalnoBex.Isolation;
using JalnoBex.Pdf;

namespace JalnoBex.Client.Printing.Pdf;

/// <summary>
/// Production <see cref="IPdfRenderer"/>: every document is opened in its own disposable worker process.
/// </summary>
public sealed class IsolatedPdfRenderer : IPdfRenderer
{
	private readonly WorkerCommand _command;
	private readonly WorkerBudget _budget;

	public IsolatedPdfRenderer()
		: this(WorkerCommand.ForCurrentProcess(), WorkerBudget.Default)
	{
	}

	internal IsolatedPdfRenderer(WorkerCommand command, WorkerBudget budget)
	{
		_command = command;
		_budget = budget;
	}

	public IPdfDoc Open(byte[] pdf)
	{
		ArgumentNullException.ThrowIfNull(pdf);
		if (pdf.Length == 0)
		{
			throw new PdfRejectedException("The PDF is empty.");
		}

		// Declared outside the try so that every catch can dispose a worker that started but
		// failed to open; on success the returned document owns it.
		PdfWorkerHost? host = null;
		try
		{
			host = new PdfWorkerHost(_command, _budget);
			var pageCount = host.Open(pdf, CancellationToken.None);
			return new IsolatedPdfDoc(host, pdf, pageCount);
		}
		catch (PdfWorkerException ex)
		{
			host?.Dispose();
			throw new PdfRejectedException(ex.Message, ex);
		}
		catch (Exception ex) when (ex is Win32Exception or IOException)
		{
			host?.Dispose();
			// Win32Exception or IOException are reported as the engine failing to start, not as a
			// bad PDF, so callers can tell the two apart.
			throw new InvalidOperationException(
				$"The PDF engine could not be started ({ex.Message}). Security software may be blocking the client from starting its own program.",
				ex);
		}
		catch
		{
			host?.Dispose();
			throw;
		}
	}
}

internal sealed class IsolatedPdfDoc : IPdfDoc, IAbortablePdfDoc
{
	private readonly PdfWorkerHost _host;
	private readonly byte[] _pdf;
	/// <summary>
	/// Holds one slot per page, null until that page is first asked for; unusable sizes are never
	/// stored, so they are queried again and throw again.
	/// </summary>
	private readonly SizeF?[] _sizes;

	public IsolatedPdfDoc(PdfWorkerHost host, byte[] pdf, int pageCount)
	{
		_host = host;
		_pdf = pdf;
		PageCount = pageCount;
		_sizes = new SizeF?[pageCount];
	}

	public int PageCount { get; }

	public void Abort() => _host.Abort();

	internal int WorkerProcessId => _host.ProcessId;

	public SizeF PageSizePoints(int page)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(page);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(page, PageCount);

		if (_sizes[page] is { } cached)
		{
			return cached;
		}

		try
		{
			var (width, height) = _host.PageSize(page, CancellationToken.None);
			var size = new SizeF(width, height);
			if (!RenderGuard.IsUsable(size))
			{
				throw new PdfRejectedException($"Page {page + 1} has no usable size.");
			}

			_sizes[page] = size;
			return size;
		}
		catch (PdfWorkerException ex)
		{
			throw new PdfRejectedException(ex.Message, ex);
		}
	}

	public PixelBuffer Render(int page, int dpi, CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();

		// PageSizePoints checks the page range and may call the worker before any buffer is
		// allocated.
		var (width, height) = RenderGuard.PixelSize(PageSizePoints(page), dpi);
		var buffer = PixelBuffer.Create(width, height);
		try
		{
			_host.Render(page, dpi, width, height, buffer.Scan0, buffer.Length, ct);
			return buffer;
		}
		catch (PdfWorkerException ex)
		{
			// The caller owns the buffer only once it is returned, so any failure must dispose it
			// here.
			buffer.Dispose();
			throw new PdfRejectedException(ex.Message, ex);
		}
		catch
		{
			buffer.Dispose();
			throw;
		}
	}

	public void Dispose() => _host.Dispose();
}
