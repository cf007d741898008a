// The start: a console host that plays the mod loader's and the game's part for the plug-in. It
// loads the plug-in as the loader does, shows the main menu and the Airport, then reads commands,
// one a line, from standard input or from the file named as its argument, and prints what happened.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ClimbInfoTracker;
using Steamworks;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Boot clears any earlier session and loads the title scene, so the plug-in is loaded into a
    /// fresh world with the title scene active. A frame runs after the plug-in is loaded and again
    /// after the Airport loads, before the first command is read. Main returns 0 however the input
    /// ends.
    /// </summary>
    private static int Main(string[] args)
    {
        // With a file argument, commands come from that file. Without one, they come from the
        // console.
        TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        GameHost.Boot();
        Loader.LoadPlugin(typeof(Plugin));
        Engine.RunFrame();
        GameHost.LoadAirport();
        Engine.RunFrame();
        Console.WriteLine("> scene Airport. Type 'help' for the commands.");
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with '#' are skipped without being echoed, so a
            // command file can carry its own comments.
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            Console.WriteLine("$ " + line);
            // The trimmed line is not empty here, so words[0] always exists. rest is the text
            // after the command word with its inner spacing kept. For example, "press Open  Menu"
            // gives rest "Open  Menu", whereas joining the split words would give "Open Menu".
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(words[0].Length).Trim();
            // quit leaves the loop before Run, so no frame runs for it. Engine.Quit then runs
            // after the loop.
            if (words[0] == "quit")
            {
                break;
            }

            // A frame runs only after a command that returns normally. The listed exceptions come
            // from missing arguments (a[1] out of range), text that does not parse, unknown enum
            // or mod names, or a tfa mod without seed=. They are printed after "!" and reading
            // goes on. Any other exception ends the program.
            try
            {
                Run(words[0], words.Skip(1).ToArray(), rest);
                Engine.RunFrame();
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException || ex is InvalidOperationException || ex is NullReferenceException)
            {
                Console.WriteLine("! " + ex.Message);
            }
        }

        Engine.Quit();
        Console.WriteLine("> quit");
        return 0;
    }

    /// <summary>
    /// a holds the words after the command and rest holds the raw text after it. Each case hands
    /// its arguments to one host, engine, Steam or input call. Free-text commands such as room,
    /// press, type and select use rest.
    /// </summary>
    private static void Run(string command, string[] a, string rest)
    {
        switch (command)
        {
            case "help":
                Console.WriteLine(Help);
                break;
            case "airport":
                GameHost.LoadAirport();
                Console.WriteLine("> scene Airport");
                break;
            case "level":
                LoadLevel(a);
                break;
            case "mod":
                InstallMod(a);
                break;
            case "offline":
                GameHost.GoOffline();
                Console.WriteLine("> offline");
                break;
            case "room":
                GameHost.JoinRoom(rest);
                Console.WriteLine("> in room " + rest);
                break;
            case "start":
                GameHost.StartRun();
                Console.WriteLine("> run started");
                break;
            case "lobby-runid":
                GameHost.SetRunIdForLobby(Guid.Parse(a[0]));
                break;
            case "receive-runid":
                GameHost.ReceiveRunId(Guid.Parse(a[0]));
                break;
            case "join":
                // Usage is "join <platform> <account id> <nickname>". Every word after the id is
                // joined with single spaces, so a nickname may contain spaces.
                GameHost.AddRemotePlayer(a[0], a[1], string.Join(" ", a.Skip(2)));
                Console.WriteLine("> " + string.Join(" ", a.Skip(2)) + " joined");
                break;
            case "climb":
                // The height is a float, and the segment and progress point are ints, for example
                // "climb 120.5 1 2". GameHost.Climb clamps the segment to the map's range and
                // keeps the highest progress point reached.
                GameHost.Climb(Number(a[0]), int.Parse(a[1], CultureInfo.InvariantCulture), int.Parse(a[2], CultureInfo.InvariantCulture));
                break;
            case "wait":
                Engine.Wait(Number(a[0]));
                Console.WriteLine($"> {Time.time:0.#} s of game time");
                break;
            case "win":
            case "lose":
                // win and lose share one case, and the command name picks the flag.
                GameHost.EndGame(command == "win");
                break;
            case "leave":
                GameHost.LeaveGame();
                Console.WriteLine("> scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                break;
            case "language":
                // Language names match case-insensitively, so "english" works.
                GameHost.SetLanguage(Enum.Parse<LocalizedText.Language>(a[0], true));
                break;
            case "steam":
                Steam(a);
                break;
            case "pause":
                GameHost.OpenPauseMenu();
                break;
            case "back":
                GameHost.PauseMenu.GoBack();
                break;
            case "press":
                // The GameInput calls return false when they find nothing to act on. Report then
                // prints the given failure text.
                Report(GameInput.Press(Screen, rest), "no visible button " + rest);
                break;
            case "type":
                Report(GameInput.Type(Screen, rest), "no visible search field");
                break;
            case "pick":
                Report(GameInput.Pick(Screen, a[0], string.Join(" ", a.Skip(1))), "no such dropdown or option");
                break;
            case "select":
                Report(GameInput.Select(Screen, rest), "no visible control " + rest);
                break;
            case "up":
            case "down":
                Report(GameInput.Move(command == "down"), "nothing selected that way");
                break;
            case "screen":
                // A frame runs before the listing, and Main runs another one after the command.
                Engine.RunFrame();
                foreach (string item in GameInput.Screen(Screen))
                {
                    Console.WriteLine("  " + item);
                }

                break;
            case "history":
                // The history file is printed as stored, from the plug-in's folder under
                // Application.persistentDataPath.
                string path = Path.Combine(Application.persistentDataPath, "ClimbInfoTracker", "ClimbInfoTracker.json");
                Console.WriteLine(File.Exists(path) ? File.ReadAllText(path) : "(no history file)");
                break;
            default:
                Console.WriteLine("! unknown command; type 'help'");
                break;
        }
    }

    /// <summary>
    /// The pause menu's page in front, while the menu is open.
    /// </summary>
    private static Transform Screen =>
        GameHost.PauseMenu != null && GameHost.PauseMenu.IsOpen ? GameHost.PauseMenu.currentPage.transform : null;

    /// <summary>
    /// a[0] is the level index. GameHost has eight scene paths, so only 0 to 7 work; other values
    /// throw IndexOutOfRangeException, which Main prints. Every other word is seed=N, pll, void or
    /// a segment, in any order, and segments keep their order. For example, "level 2 Tropics
    /// Mesa:TumblerHell:open Volcano seed=7 pll" gives three segments, seed 7, generated on
    /// arrival.
    /// </summary>
    private static void LoadLevel(string[] a)
    {
        var route = new List<SegmentSpec>();
        int seed = 0;
        bool pll = false;
        bool withVoid = false;
        foreach (string word in a.Skip(1))
        {
            if (word.StartsWith("seed=", StringComparison.Ordinal))
            {
                // "seed=" is five characters long, so Substring(5) is the number.
                seed = int.Parse(word.Substring(5), CultureInfo.InvariantCulture);
            }
            else if (word == "pll")
            {
                // pll is passed as generatedOnArrival, so the segments stay inactive until the
                // player climbs into them.
                pll = true;
            }
            else if (word == "void")
            {
                // void appends a Void segment after the route and adds a VoidBiome.
                withVoid = true;
            }
            else
            {
                route.Add(Segment(word));
            }
        }

        GameHost.LoadLevel(int.Parse(a[0], CultureInfo.InvariantCulture), route, seed, pll, withVoid);
        Console.WriteLine("> scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    /// <summary>
    /// "Mesa:TumblerHell:open" is a Mesa segment in its TumblerHell variant with the tomb open.
    /// </summary>
    private static SegmentSpec Segment(string word)
    {
        // An unknown biome name throws ArgumentException. A missing variant gives "", which
        // BuildTerrain treats as Default. Parts after the third are ignored, and any third part
        // other than "open" leaves the tomb closed.
        string[] parts = word.Split(':');
        return new SegmentSpec
        {
            Biome = Enum.Parse<Biome.BiomeType>(parts[0], true),
            Variant = parts.Length > 1 ? parts[1] : "",
            TombOpen = parts.Length > 2 && parts[2] == "open"
        };
    }

    private static void InstallMod(string[] a)
    {
        switch (a[0])
        {
            case "pll":
                GameHost.InstallPll();
                break;
            case "tr":
                // "on" anywhere enables the randomiser and is skipped by the loop. Every other
                // word after "tr" is either seed=N or a section. For example, "mod tr on seed=3
                // Mesa:TumblerHell" gives an enabled randomiser with seed 3 and one override named
                // "Mesa" with variant TumblerHell.
                var settings = new TerrainRandomiser.MapSettings { enableRandomiser = a.Contains("on") };
                foreach (string word in a.Skip(1).Where(word => word != "on"))
                {
                    if (word.StartsWith("seed=", StringComparison.Ordinal))
                    {
                        settings.seed = int.Parse(word.Substring(5), CultureInfo.InvariantCulture);
                        continue;
                    }

                    SegmentSpec section = Segment(word);
                    // Each section override uses the biome's name as its section name and sets
                    // both random flags.
                    settings.sectionSettings.Add(new TerrainRandomiser.SectionSettings
                    {
                        overrideEnabled = true,
                        sectionName = section.Biome.ToString(),
                        selectedBiomeType = section.Biome,
                        selectedVariant = section.Variant,
                        randomBiome = true,
                        randomVariant = true
                    });
                }

                GameHost.InstallTerrainRandomiser(settings);
                break;
            case "tfa":
                // A seed= word is required; without one, First throws InvalidOperationException.
                // Segments are the words that contain a colon or that parse as a biome name, so
                // seed=N is left out. For example, "mod tfa seed=5 apocalypse Mesa:Default:open
                // Volcano" passes two segments, seed 5 and apocalypse on.
                int seed = int.Parse(a.First(word => word.StartsWith("seed=", StringComparison.Ordinal)).Substring(5), CultureInfo.InvariantCulture);
                GameHost.InstallTfa(a.Skip(1).Where(word => word.Contains(':') || Enum.TryParse<Biome.BiomeType>(word, true, out _)).Select(Segment).ToList(),
                    seed, a.Contains("apocalypse"));
                break;
            default:
                throw new ArgumentException("unknown mod " + a[0]);
        }

        // This prints only when the install call returned without throwing.
        Console.WriteLine("> installed " + a[0]);
    }

    /// <summary>
    /// The first word picks the Steam action, and later words are its arguments.
    /// </summary>
    private static void Steam(string[] a)
    {
        switch (a[0])
        {
            case "on":
            case "off":
                GameHost.SetSteam(a[0] == "on");
                break;
            case "overlay":
                if (a[1] == "close")
                {
                    SteamState.CloseOverlay();
                }
                else
                {
                    // Any word other than "on" or "close" turns the overlay off.
                    SteamState.OverlayEnabled = a[1] == "on";
                }

                break;
            case "name":
                SteamState.SetPersonaName(ulong.Parse(a[1], CultureInfo.InvariantCulture), string.Join(" ", a.Skip(2)));
                break;
            case "friend":
                // The word is appended to the k_EFriendRelationship prefix and matched
                // case-insensitively, so "steam friend 7 friend" gives
                // k_EFriendRelationshipFriend.
                SteamState.Relationships[ulong.Parse(a[1], CultureInfo.InvariantCulture)] = Enum.Parse<EFriendRelationship>("k_EFriendRelationship" + a[2], true);
                break;
            case "avatar":
                ulong id = ulong.Parse(a[1], CultureInfo.InvariantCulture);
                if (a[2] == "loading")
                {
                    SteamState.SetAvatarLoading(id);
                }
                else
                {
                    int width = int.Parse(a[2], CultureInfo.InvariantCulture);
                    int height = int.Parse(a[3], CultureInfo.InvariantCulture);
                    // The avatar gets four zero bytes per pixel, so a 32 by 32 avatar gets 4096
                    // bytes.
                    SteamState.SetAvatar(id, width, height, new byte[width * height * 4]);
                }

                break;
            default:
                throw new ArgumentException("unknown steam command " + a[0]);
        }

        // After each steam command, the overlay requests SteamState has collected are printed and
        // then cleared, so each one is shown once.
        foreach ((string dialog, CSteamID steamId) in SteamState.OverlayRequests)
        {
            Console.WriteLine($"> Steam overlay opened: {dialog} {steamId.m_SteamID}");
        }

        SteamState.OverlayRequests.Clear();
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "1.5" means one and a half whatever the machine's
    /// locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only failures are printed; a success prints nothing here.
    /// </summary>
    private static void Report(bool done, string failure)
    {
        if (!done)
        {
            Console.WriteLine("! " + failure);
        }
    }

    /// <summary>
    /// Each line of the help text lists the syntax that the matching cases in Run and its helpers
    /// parse.
    /// </summary>
    private const string Help = @"commands:
  airport | level <n> <Biome[:Variant[:open|closed]]>... [seed=N] [pll] [void]
  mod pll | mod tr [on] [seed=N] <Biome[:Variant]>... | mod tfa seed=N [apocalypse] <Biome[:Variant[:open]]>...
  offline | room <name> | join <platform> <account id> <nickname>
  start | lobby-runid <guid> | receive-runid <guid> | climb <height m> <segment> <progress point>
  wait <seconds> | win | lose | leave | language <English|SimplifiedChinese|...>
  steam on|off | steam name <id> <name> | steam friend <id> <None|Friend|RequestRecipient|RequestInitiator|Blocked>
  steam avatar <id> <width> <height> | steam avatar <id> loading | steam overlay on|off|close
  pause | back | screen | press <label> | type <text> | pick <dropdown label> <option> | select <label> | up | down
  history | quit";
}
