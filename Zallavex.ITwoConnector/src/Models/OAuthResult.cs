/*
 * Lists the four outcomes an OAuth sign-in attempt can be reported with.
 */
namespace Zallavex.ITwoConnector.Models
{
    public enum OAuthResult
    {
        Success,
        Failed,
        Cancelled,
        TimedOut
    }
}
