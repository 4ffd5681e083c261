/*
 * Keeps play statistics in a dictionary that is loaded lazily from the user directory and mirrored
 * to Steam when Steam is initialised. Every setter loads the stats, updates them under statsLock
 * and calls SaveStats. SaveStats arms a one-shot timer only when none is pending, so all changes
 * made within the next second share one write. The timer callback saves, disposes itself and
 * clears saveTimer, so the next change can arm a new timer.
 */
using UnityEngine;
using Steamworks;

public static class Stats
{
	public static class StatNames
	{
		public const string SPAWN_COUNT = "spawnCount";
		public const string RIDE_COUNT = "rideCount";
		public const string RIDE_COUNT_TRAIN = "rideCountTrain";
		public const string RIDE_COUNT_LOCO = "rideCountLoco";
		public const string METERS_RIDDEN_COUNT = "metersRiddenCount";
		public const string DERAIL_COUNT = "derailCount";
		public const string FIRE_COUNT = "fireCount";
		public const string FIRE_EXTINGUISH_COUNT = "fireExtinguishCount";
		public const string EXPLOSION_COUNT = "explosionCount";
		public const string BULLETS_FIRED_COUNT = "bulletsFiredCount";
		public const string PAINT_COUNT = "paintCount";
	}

	public static string statsFileName = "stats.lmf";
	private static bool saveAsBinary = true;
	private static SaveDictionary stats;
	private static System.Threading.Timer saveTimer;
	// Held while the stats change on the main thread and while the timer's thread writes them.
	private static readonly object statsLock = new object();

	/// <summary>
	/// new hides object.ToString; the result is the loaded dictionary flattened to a string.
	/// </summary>
	public static new string ToString()
	{
		LoadStats();

		return stats.Flatten();
	}

	private static void LoadStats()
	{
		if(!stats)
		{
			stats = SaveDictionary.ReadFromFile(SaveManager.GetUserDirPath(statsFileName), null, saveAsBinary);
		}
	}

	public static void SaveStats()
	{
		if(stats && saveTimer == null)
		{
			saveTimer = new System.Threading.Timer( (obj) => 
				{
					lock(statsLock)
					{
						SaveDictionary.SaveToFile(stats, SaveManager.GetUserDirPath(statsFileName), saveAsBinary, false, null);
						saveTimer.Dispose();
						saveTimer = null;
					}
				}, null, 1000, System.Threading.Timeout.Infinite);
		}
	}

	public static T GetStat<T>(string statName)
	{
		LoadStats();

		return stats.Get<T>(statName);
	}

	public static void SetStat(string statName, int value)
	{
		LoadStats();

		lock(statsLock)
			stats.Set(statName, value);

		SaveStats();

		if(SteamManager.Initialized)
			SteamUserStats.SetStat(statName, value);
	}

	public static void SetStat(string statName, float value)
	{
		LoadStats();

		lock(statsLock)
			stats.Set(statName, value);

		SaveStats();

		if(SteamManager.Initialized)
			SteamUserStats.SetStat(statName, value);
	}

	public static void IncrementStat(string statName, int addValue = 1)
	{
		LoadStats();

		int value = stats.Get<int>(statName) + addValue;

		lock(statsLock)
			stats.Set(statName, value);

		SaveStats();

		if(SteamManager.Initialized)
			SteamUserStats.SetStat(statName, value);
	}

	public static void IncrementStat(string statName, float addValue)
	{
		LoadStats();

		float value = stats.Get<float>(statName) + addValue;

		lock(statsLock)
			stats.Set(statName, value);

		SaveStats();

		if(SteamManager.Initialized)
			SteamUserStats.SetStat(statName, value);
	}
}
