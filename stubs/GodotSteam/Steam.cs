// Stand-in for the part of the GodotSteam C# bindings that src/ calls, and for the Steam client
// behind them. No Steam client runs here and the sign-in service is not rebuilt: SteamInitEx
// always answers that no client is running, so the game goes on as for a player without Steam.
namespace GodotSteam
{
	public enum SteamInitExStatus
	{
		Ok,
		FailedGeneric,
		NoSteamClient,
		VersionMismatch
	}

	public class SteamInitExResult
	{
		public SteamInitExStatus Status { get; set; }
		public string Verbal { get; set; }
	}

	public enum PersonaState
	{
		Offline,
		Online,
		Busy,
		Away,
		Snooze,
		LookingToTrade,
		LookingToPlay,
		Invisible
	}

	public enum ClanChatMessageType
	{
		Invalid,
		ChatMessage,
		Emote
	}

	public static class Steam
	{
		public static SteamInitExResult SteamInitEx(bool retrieveStats)
		{
			return new SteamInitExResult { Status = SteamInitExStatus.NoSteamClient, Verbal = "No Steam client is running" };
		}

		public static void RunCallbacks()
		{
		}

		public static void SteamShutdown()
		{
		}
	}
}
