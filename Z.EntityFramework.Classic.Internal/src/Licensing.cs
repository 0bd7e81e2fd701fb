/// <summary>
/// Calling Touch runs the static constructor, which throws a license exception.
/// </summary>
internal static class Licensing
{
    static Licensing()
    {
        Z.Expressions.ExceptionMessage.ThrowLicenseException();
    }

    internal static void Touch()
    {
    }
}
