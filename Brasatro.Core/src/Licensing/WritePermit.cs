namespace Brasatro.Core.Licensing;

/// <summary>
/// Witness that this machine's entitlement may be written.
///
/// <para>
/// "Who may write" is answered by the type rather than by a caller remembering to ask. The constructor
/// is private and <c>Issue</c> internal, so outside the assembly a permit can only be obtained from
/// code inside it that hands one out.
/// </para>
/// </summary>
public sealed class WritePermit
{
    /// <summary>
    /// Private, so Issue is the only way to create one. No code outside this assembly can construct
    /// a permit itself.
    /// </summary>
    private WritePermit()
    {
    }

    /// <summary>Issues a permit; visible only inside the assembly.</summary>
    internal static WritePermit Issue() => new();
}
