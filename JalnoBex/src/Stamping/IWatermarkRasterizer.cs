/*
 * Contract for measuring text and rendering it, per a StampPlan, to bytes.
 */
using App.Watermark;

namespace JalnoBex.Stamping;

internal interface IWatermarkRasterizer
{
    float MeasureEm(string text);

    byte[] RenderCoverage(string text, StampPlan plan);
}
