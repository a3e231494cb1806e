using System;
using UnityEngine;

/// <summary>
/// Class for extracting command line arguments from the launching executable.
/// </summary>
public static class CommandLineArguments
{
	static CommandLineArguments()
	{
		LaunchOptions = new Options();
		var allArgs = Environment.GetCommandLineArgs();
		// Index 0 of GetCommandLineArgs is the executable path, so it is skipped.
		var args = new string[allArgs.Length - 1];
		Array.Copy(allArgs, 1, args, 0, args.Length);
		
		for (var i = 0; i < args.Length; i++)
		{
			var arg = args[i];
			
			// Drag and drop launch uses: +connect_lobby <lobby Id>
			// The argument after the flag is parsed as an unsigned 64-bit lobby id; a missing or
			// non-numeric id leaves ConnectLobby at its default.
			if (arg.Contains("+connect_lobby") && i + 1 < args.Length && ulong.TryParse(args[i + 1], out ulong lobbyId))
			{
				Debug.Log("Game started from Steam invite to lobby: " + lobbyId);
				LaunchOptions.ConnectLobby = lobbyId;
			}
			
			Debug.Log(arg);
		}
	}
	
	public static readonly Options LaunchOptions;
	
	public class Options
	{
		/// <summary>
		/// ConnectLobby stays at this value when no invite flag is passed.
		/// </summary>
		public const ulong DefaultLobbyValue = 0UL;
		public ulong ConnectLobby;
	}
}
