using System;
using Xunit;

/// <summary>
/// Runs only where WPF itself runs (.NET Framework on Windows): Mono has no PresentationFramework
/// (nor PresentationCore), so there the test is skipped. Linked into the test projects that need it.
/// </summary>
public sealed class WpfFactAttribute : FactAttribute
{
    public WpfFactAttribute()
    {
        if (Type.GetType("System.Windows.Application, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") == null)
            Skip = "WPF (PresentationFramework) does not run here";
    }
}
