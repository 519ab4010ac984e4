/*
 * A placement result. Failure builds the non-drawing plan with an empty box, the default zone and
 * the given reason.
 */
namespace App.Watermark;

public readonly record struct StampPlan(bool Draw, int X, int Y, int Width, int Height, float FontPx, bool Faint, ScanMode Zone, bool Clean, string Reason, int Changed = 0, float AngleDeg = 0f)
{
    public static StampPlan Failure(string reason)
    {
        return new StampPlan(Draw: false, 0, 0, 0, 0, 0f, Faint: false, ScanMode.Default, Clean: false, reason);
    }
}
