/*
 * Lists the four outcome levels a check result can carry.
 */
namespace MTRTroubleshooter
{
    /// <summary>
    /// Pass is the first member (value 0), so an unset CheckStatus defaults to Pass.
    /// </summary>
    public enum CheckStatus { Pass, Warning, Fail, Info }
}
