/*
 * Holds a current and a maximum limit value as unsigned 64-bit fields.
 */
namespace JalnoBex.Isolation;

internal struct RLimit
{
    public ulong Current;
    public ulong Maximum;
}
