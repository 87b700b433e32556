using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>
    /// The start. It does the engine's part and no more: it puts the shipped data into a run
    /// folder, points the engine's folders and PlayerPrefs at it, registers the game's scenes
    /// (Scenes), loads the first scene (Thea2Loader, which holds Thea2.Common.Loader) and runs
    /// the player loop. There is no window: ConsoleHost prints what the open screens show and
    /// takes typed commands, from the terminal or, non-interactively, from a file or a pipe.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "usage: mono GameHost.exe [options]\n" +
            "  --data DIR      the shipped data folder (default: the repository's data/)\n" +
            "  --run DIR       the run folder (default: ./run); the data is copied to DIR/StreamingAssets,\n" +
            "                  only files missing there, so settings, mods and profiles persist\n" +
            "  --script FILE   read the commands from FILE ('-' for stdin) instead of the terminal\n" +
            "  --max-frames N  frames run at most while waiting for the game to settle (default 20000)\n" +
            "  --timeout S     seconds waited at most for the game to settle (default 120)\n" +
            "  -v              print the whole game log to stderr (it always goes to RUN/log.txt)\n" +
            "  --debug F=V     set HoneyDebug's flag F to V, as in the scene (e.g. useDemoMode=true); repeatable\n" +
            "  -ConnectToSteam the game's option to connect to Steam (SteamManager reads it)\n" +
            "  --relay [PORT]  run the local relay that stands in for the Photon cloud, and nothing else\n" +
            "commands: " + ConsoleHost.CommandHelp;

        public static int Main(string[] args)
        {
            string data = null;
            string run = "run";
            string script = null;
            bool verbose = false;
            int maxFrames = 20000;
            double timeout = 120;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--data": data = args[++i]; break;
                        case "--run": run = args[++i]; break;
                        case "--script": script = args[++i]; break;
                        case "--max-frames": maxFrames = int.Parse(args[++i]); break;
                        case "--timeout": timeout = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
                        case "-v": verbose = true; break;
                        case "--debug": Scenes.DebugFlags.Add(args[++i]); break;
                        // the game's own option: SteamManager reads it from the command line
                        case "-ConnectToSteam": break;
                        case "--relay":
                            int port = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? int.Parse(args[++i]) : RelayTransport.DefaultPort;
                            RelayServer.Run(port);
                            return 0;
                        case "-h":
                        case "--help":
                            Console.WriteLine(Usage);
                            return 0;
                        default:
                            throw new ArgumentException("unknown option " + args[i]);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e is ArgumentException ? e.Message : "bad arguments");
                Console.Error.WriteLine(Usage);
                return 2;
            }

            data = data ?? FindDataFolder();
            if (data == null || !Directory.Exists(data))
            {
                Console.Error.WriteLine("The shipped data folder was not found; give it with --data.");
                return 2;
            }

            string runDir = Path.GetFullPath(run);
            string streaming = Path.Combine(runDir, "StreamingAssets");
            CopyMissing(Path.GetFullPath(data), streaming);

            Application.dataPath = runDir;
            Application.persistentDataPath = runDir;
            Application.streamingAssetsPath = streaming;
            PlayerPrefs.filePath = Path.Combine(runDir, "PlayerPrefs.txt");

            GameLog.Start(Path.Combine(runDir, "log.txt"), verbose);
            int code;
            try
            {
                // Deterministic frames: waits in game time (fades, WaitForSeconds) take a fixed
                // number of frames, however fast the console loop runs.
                EngineLoop.fixedFrameTime = 1f / 60f;

                // Multiplayer goes through the local relay (--relay) instead of the Photon cloud.
                PhotonNetwork.Transport = new RelayTransport();
                Scenes.Register();
                SceneManager.LoadScene(Scenes.First, LoadSceneMode.Single);

                TextReader input;
                bool interactive;
                if (script == null)
                {
                    input = Console.In;
                    interactive = !Console.IsInputRedirected;
                }
                else if (script == "-")
                {
                    input = Console.In;
                    interactive = false;
                }
                else if (File.Exists(script))
                {
                    input = new StreamReader(script);
                    interactive = false;
                }
                else
                {
                    Console.Error.WriteLine("No such script: " + script);
                    return 2;
                }

                ConsoleHost host = new ConsoleHost(Console.Out, maxFrames, timeout);
                code = host.Run(input, interactive);
            }
            finally
            {
                GameLog.Stop();
            }
            // As the engine at quit: the process ends whatever threads the scripts started (each
            // card battle's AI planner runs on a foreground thread that only a finalizer stops).
            Environment.Exit(code);
            return code;
        }

        /// <summary>The repository's data/ folder, looked for from the working folder and from the program's folder upwards.</summary>
        private static string FindDataFolder()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppDomain.CurrentDomain.BaseDirectory })
            {
                for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
                {
                    string candidate = Path.Combine(d.FullName, "data");
                    if (File.Exists(Path.Combine(candidate, "database.xml")))
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }

        /// <summary>Copies every file of source that target lacks; files already in target are kept as they are.</summary>
        private static void CopyMissing(string source, string target)
        {
            source = source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            Directory.CreateDirectory(target);
            foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(target, dir.Substring(source.Length + 1)));
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, file.Substring(source.Length + 1));
                if (!File.Exists(copy))
                {
                    File.Copy(file, copy);
                }
            }
        }
    }
}
