/*
 * Plain data classes that bundle related values into one object through public get/set
 * auto-properties with no logic of their own, plus one static class of fixed StringName keys.
 * Nothing here validates or computes anything, so each property carries whatever a caller assigns,
 * and reference-typed properties such as Name, Text or Url stay null until set.
 */
using Godot;

namespace GodotSteam
{
	public class Dlc
	{
		public uint AppId { get; set; }
		public bool Available { get; set; }
		public string Name { get; set; }
	}

	public class DlcDownloadProgress
	{
		/// <summary>
		/// Ret sits beside the two counters so a success flag and both values come back together as
		/// one object.
		/// </summary>
		public bool Ret { get; set; }
		public ulong Downloaded { get; set; }
		public ulong Total { get; set; }
	}

	public class InstalledApps
	{
		public string Directory { get; set; }
		public uint InstallSize { get; set; }
	}

	public class TimedTrial
	{
		public uint SecondsAllowed { get; set; }
		public uint SecondsPlayed { get; set; }
	}

	public class ClanActivityCounts
	{
		public ulong Clan { get; set; }
		public int Online { get; set; }
		public int Ingame { get; set; }
		public int Chatting { get; set; }
	}

	public class ClanChatMessage
	{
		public bool Ret { get; set; }
		public string Text { get; set; }
		public ClanChatMessageType Type { get; set; }
		public ulong Chatter { get; set; }
	}

	public class ClanOfficer
	{
		public ulong Id { get; set; }
		public string Name { get; set; }
	}

	public class Follow
	{
		public int Num { get; set; }
		public ulong Id { get; set; }
	}

	public class Friend
	{
		public ulong Id { get; set; }
		public string Name { get; set; }
		public PersonaState Status { get; set; }
	}

	public class FriendGroup
	{
		/// <summary>
		/// Id is a short here, while most other ids in this file are ulong, so copying an id
		/// between these types needs an explicit cast.
		/// </summary>
		public short Id { get; set; }
		public string Name { get; set; }
		public int Members { get; set; }
	}

	public class ProfileData
	{
		public bool AvatarAnimated { get; set; }
		public bool AvatarFrame { get; set; }
		public bool ProfileModifier { get; set; }
		public bool ProfileBackground { get; set; }
		public bool ProfileMiniBackground { get; set; }
	}

	public class RecentPlayer
	{
		public ulong Id { get; set; }
		public string Name { get; set; }
		public int Time { get; set; }
		public PersonaState Status { get; set; }
	}

	/// <summary>
	/// Each key is built once, when the class is first used, through Godot's implicit conversion
	/// from string to StringName, so callers can reuse the same instance instead of creating a new
	/// StringName per call.
	/// </summary>
	public static class RichPresenceKeys
	{
		public static readonly StringName Status = "status";
		public static readonly StringName Connect = "connect";
		public static readonly StringName SteamDisplay = "steam_display";
		public static readonly StringName SteamPlayerGroup = "steam_player_group";
		public static readonly StringName SteamPlayerGroupSize = "steam_player_group_size";
	}

	public class SteamGroup
	{
		public ulong Id { get; set; }
		public string Name { get; set; }
		public string Tag { get; set; }
	}

	public class PlayerData
	{
		public ulong PlayerId { get; set; }
		public ulong LobbyId { get; set; }
		/// <summary>
		/// PlayerAcceptState is a raw int, not an enum, so its values carry no named meaning here.
		/// </summary>
		public int PlayerAcceptState { get; set; }
		public int PlayerIndex { get; set; }
		public int TotalPlayers { get; set; }
		public int TotalPlayersAcceptedGame { get; set; }
		public int SuggestedTeamIndex { get; set; }
		public ulong UniqueGameId { get; set; }
	}

	public class SearchProgress
	{
		public ulong LobbyId { get; set; }
		public ulong EndedSearchId { get; set; }
		public int SecondsRemainingEstimate { get; set; }
		public int PlayersSearching { get; set; }
	}

	public class SearchResult
	{
		public int CountPlayersIngame { get; set; }
		public int CountAcceptedGame { get; set; }
		public ulong HostId { get; set; }
		public bool FinalCallback { get; set; }
	}

	public class HtmlLinkData
	{
		public uint X { get; set; }
		public uint Y { get; set; }
		/// <summary>
		/// Url is a System.Uri rather than a string, so a value must already be parsed into a Uri
		/// before it can be assigned.
		/// </summary>
		public System.Uri Url { get; set; }
		public bool Input { get; set; }
		public bool LiveLink { get; set; }
	}

	public class HtmlPageData
	{
		/// <summary>
		/// Bgra is typed as a string, not a byte array, so whoever sets or reads it does any
		/// conversion of the data it holds.
		/// </summary>
		public string Bgra { get; set; }
		public uint Wide { get; set; }
		public uint Tall { get; set; }
		public uint UpdateX { get; set; }
		public uint UpdateY { get; set; }
		public uint UpdateWide { get; set; }
		public uint UpdateTall { get; set; }
		public uint ScrollX { get; set; }
		public uint ScrollY { get; set; }
		public float PageScale { get; set; }
		public uint PageSerial { get; set; }
	}

	public class HtmlScrollData
	{
		public uint ScrollMax { get; set; }
		public uint ScrollCurrent { get; set; }
		public float PageScale { get; set; }
		public bool Visible { get; set; }
		public uint PageSize { get; set; }
	}

	public class HtmlUrlData
	{
		public System.Uri Url { get; set; }
		public string PostData { get; set; }
		public bool Redirect { get; set; }
		public string Title { get; set; }
		public bool NewNavigation { get; set; }
	}

	public class HtmlWindowData
	{
		public System.Uri Url { get; set; }
		public uint X { get; set; }
		public uint Y { get; set; }
		public uint Wide { get; set; }
		public uint Tall { get; set; }
		public uint NewHandle { get; set; }
	}
}
