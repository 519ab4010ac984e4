/*
 * Four scan modes with fixed values 0 to 3.
 */
namespace App.Watermark
{
    public enum ScanMode
    {
        Default = 0,
        Fast = 1,
        Precise = 2,
        Thorough = 3,
    }
}
