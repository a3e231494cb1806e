/*
 * Transaction error for an unavailable Steam overlay, with fixed title and message strings.
 */
using FGClient.CatapultServices.Exceptions;

public class SteamOverlayNotAvailableException : TransactionErrorException
{
    public SteamOverlayNotAvailableException() : base("steam_overlay_not_enabled_title", "steam_overlay_not_enabled_message")
    {
    }
}
