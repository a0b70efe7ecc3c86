/*
 * Binds one host-side health setting per supported monster kind and maps a spawned enemy to its
 * kind, so other code can look up its configured health. Bind must run before Health, because the
 * array slots stay null until then, and the slime entry is checked for migration right after it is
 * bound.
 */
using BepInEx.Configuration;
using System.IO;

namespace KillInvincibleMobs;

enum Kind { None, Ghost, Jester, Slime, Bird, Barber, Puffer, Spring }

static class Balance
{
	/// <summary>
	/// Indexed by the Kind value; slot zero, None, is never bound.
	/// </summary>
	static readonly ConfigEntry<int>[] hp = new ConfigEntry<int>[8];

	internal static void Bind(ConfigFile config)
	{
		// Releases 1.0.0 and 1.0.1 wrote Slime=6. Users often keep the file instead of deleting
		// it, so migrate only that exact unchanged default from those releases.
		bool old = false;
		if (File.Exists(config.ConfigFilePath))
			using (var file = File.OpenText(config.ConfigFilePath))
			{
				string marker = file.ReadLine();
				old = marker == "## Settings file was created by plugin Kill Invincible Mobs v1.0.0"
					|| marker == "## Settings file was created by plugin Kill Invincible Mobs v1.0.1";
			}
		Setting(Kind.Ghost, "Ghost Girl", 3);
		Setting(Kind.Jester, "Jester", 10);
		Setting(Kind.Slime, "Hygrodere", 5);
		// Reads the value just loaded from file: an older file holding exactly 6 becomes 5, and
		// any other value is kept.
		if (old && Health(Kind.Slime) == 6) hp[(int)Kind.Slime].Value = 5;
		Setting(Kind.Bird, "Old Bird", 25);
		Setting(Kind.Barber, "Barber", 5, 5);
		Setting(Kind.Puffer, "Spore Lizard", 4);
		Setting(Kind.Spring, "Coil-Head", 15);
		void Setting(Kind kind, string name, int value, int maximum = 1000)
		{
			hp[(int)kind] = config.Bind("Health", name, value, new ConfigDescription("Host setting in normal game damage points. Zero keeps vanilla behaviour. Applies on spawn.",
				new AcceptableValueRange<int>(0, maximum)));
		}
	}

	internal static int Health(Kind kind) => hp[(int)kind].Value;

	internal static Kind Identify(EnemyAI ai)
	{
		if (!ai.enemyType) return Kind.None;
		switch (ai.enemyType.enemyName)
		{
			// Both the enemy name and the concrete AI type must match, so a matching name on
			// another AI type yields None and gets no health pool.
			case "Girl" when ai is DressGirlAI: return Kind.Ghost;
			case "Jester" when ai is JesterAI: return Kind.Jester;
			case "Blob" when ai is BlobAI: return Kind.Slime;
			case "RadMech" when ai is RadMechAI: return Kind.Bird;
			case "Clay Surgeon" when ai is ClaySurgeonAI: return Kind.Barber;
			case "Puffer" when ai is PufferAI: return Kind.Puffer;
			case "Spring" when ai is SpringManAI: return Kind.Spring;
			default: return Kind.None;
		}
	}
}
