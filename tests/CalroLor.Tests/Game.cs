/*
 * Builds a throwaway game folder in the temp directory, fills it with models, sidecars and config,
 * runs the host program on it and returns what the host printed. The constructor copies the host's
 * sample plug-ins into the folder and creates the Models and config folders. WithStatues, Box,
 * Write and Figures then add the files a test needs. Run starts Host.dll under dotnet with the
 * folder as its argument and feeds the given lines on standard input. Answer picks one reply out
 * of that output, and Dispose deletes the whole folder, so each test should hold its Game in a
 * using block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace CalroLor.Tests
{
    // A game folder with the built plug-ins and the test's own models, and the host program run on it.
    internal sealed class Game : IDisposable
    {
        /// <summary>
        /// Rows are separated by "; " and each reads key:model:label:number; the tests append their
        /// own rows after these and pass the result to Figures.
        /// </summary>
        internal const string StatueRows = "odin:odin.obj:Odin:1; plain:plain.obj:Plain:1; legs:legs.obj:Legs:1; torso:torso.obj:Torso:1; wolf:wolf.obj:Wolf:1";
        /// <summary>
        /// First throws when the test assembly carries no HostDir metadata, which makes the type
        /// initializer fail and so every use of Game fails.
        /// </summary>
        private static readonly string HostDir = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "HostDir").Value;
        /// <summary>
        /// A new GUID per instance gives every Game its own folder, so tests running at the same
        /// time never share files; the "N" format is 32 hex digits without hyphens.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "calrolor-" + Guid.NewGuid().ToString("N"));

        internal Game()
        {
            // The plug-ins are copied from the host's sample game folder, keeping their relative
            // paths.
            string sample = Path.Combine(HostDir, "game", "BepInEx", "plugins");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(Plugins, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                // File.Copy does not overwrite, which is fine because Root is new and empty.
                File.Copy(file, copy);
            }
            // Models lies inside Plugins, so creating it also creates Plugins when the sample held
            // no files.
            Directory.CreateDirectory(Models);
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        }

        internal string Plugins { get { return Path.Combine(Root, "BepInEx", "plugins"); } }
        internal string Models { get { return Path.Combine(Plugins, "Models"); } }
        /// <summary>
        /// Each GUID gets its own .cfg file; Figures writes the one named digi.draravo.statues.
        /// </summary>
        internal string Config(string guid) { return Path.Combine(Root, "BepInEx", "config", guid + ".cfg"); }

        // An Odin statue with every finish, a plain OBJ statue, two modules of family Guard and one of Wolf.
        internal static Game WithStatues()
        {
            Game game = new Game();
            // Four equal boxes, 2.5 high, serve as the figure, its collision model and both
            // distance models named in the sidecar below.
            foreach (string part in new[] { "odin.obj", "odin_col.obj", "odin_lod1.obj", "odin_lod2.obj" }) game.Box(part, -0.5f, 0f, -0.5f, 0.5f, 2.5f, 0.5f);
            File.WriteAllBytes(Path.Combine(game.Models, "stone.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 4, 0, 0, 0, 2, 8, 6, 0, 0, 0 });
            // ownBase, the two heights and the three model names here are what FinishTests and
            // DiagTests check on the odin statue.
            game.Write("odin.obj.statue.json", "{\"albedo\": \"stone.png\", \"ownBase\": true, \"baseHeight\": 0.5, \"figureHeight\": 2, \"collision\": \"odin_col.obj\", \"lod1\": \"odin_lod1.obj\", \"lod2\": \"odin_lod2.obj\"}");
            // workshop is false, so this box has no workshop header and no per-corner UVs.
            game.Box("plain.obj", -1f, 0f, -1f, 1f, 1f, 1f, false);
            game.Box("legs.obj", -0.4f, 0f, -0.4f, 0.4f, 1f, 0.4f);
            game.Box("torso.obj", -0.5f, 0f, -0.5f, 0.5f, 1f, 0.5f);
            game.Box("wolf.obj", -0.5f, 0f, -0.5f, 0.5f, 1f, 0.5f);
            // The legs' datum sits at y 0, the torso's at y -1, and the wolf is a module of
            // another family.
            game.Write("legs.obj.statue.json", Module("Guard", "LowerBody", 4, 2, 0f));
            game.Write("torso.obj.statue.json", Module("Guard", "Torso", 6, 0, -1f));
            game.Write("wolf.obj.statue.json", Module("Wolf", "Head", 3, 0, 0f));
            game.Figures(StatueRows);
            return game;
        }

        private static string Module(string family, string kind, int stone, int wood, float datumY)
        {
            // Doubled braces give literal braces in string.Format, and the invariant culture
            // always writes -1 with a minus sign and a point as the decimal mark. Module("Guard",
            // "Torso", 6, 0, -1f) gives stoneCost 6, woodCost 0 and a single assembly_datum snap
            // at y -1.
            return string.Format(CultureInfo.InvariantCulture, "{{\"family\": \"{0}\", \"pieceKind\": \"{1}\", \"stoneCost\": {2}, \"woodCost\": {3}, \"assemblyHeight\": 2, \"figureHeight\": 2, \"snaps\": [{{\"name\": \"assembly_datum\", \"x\": 0, \"y\": {4}, \"z\": 0}}]}}", family, kind, stone, wood, datumY);
        }

        internal void Write(string name, string text) { File.WriteAllText(Path.Combine(Models, name), text); }

        /// <summary>
        /// The whole file is replaced by one [Statues] section, so any earlier Figures value is
        /// lost.
        /// </summary>
        internal void Figures(string rows) { File.WriteAllText(Config("digi.draravo.statues"), "[Statues]\nFigures = " + rows + "\n"); }

        // A box from (x0, y0, z0) to (x1, y1, z1): a workshop OBJ with a UV per face corner, or a plain one.
        internal void Box(string name, float x0, float y0, float z0, float x1, float y1, float z1, bool workshop = true)
        {
            // The face lines refer to these four UVs and this one normal.
            var lines = new List<string> { workshop ? "# Draravo Workshop OBJ" : "# plain OBJ", "vt 0 0", "vt 1 0", "vt 1 1", "vt 0 1", "vn 0 0 1" };
            // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z. For example, i = 5 (binary 101)
            // gives (x1, y0, z1), and OBJ numbers it 6 because OBJ counts from 1.
            for (int i = 0; i < 8; i++) lines.Add(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", (i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1));
            // Each face is a quad of four corners. A workshop corner becomes position/uv/normal,
            // with the UV following the corner order, so "1 2 4 3" becomes "1/1/1 2/2/1 4/3/1
            // 3/4/1".
            foreach (string face in new[] { "1 2 4 3", "5 7 8 6", "1 5 6 2", "3 4 8 7", "1 3 7 5", "2 6 8 4" })
                lines.Add("f " + (workshop ? string.Join(" ", face.Split(' ').Select((corner, i) => corner + "/" + (i + 1) + "/1")) : face));
            // Lines are joined with "\n", so the file has no final newline.
            Write(name, string.Join("\n", lines));
        }

        // Everything the host printed for these input lines.
        internal string Run(params string[] lines)
        {
            // UseShellExecute must be false for the three streams to be redirected.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // ArgumentList quotes each argument itself, so a Root path with spaces reaches the
            // host as one argument.
            start.ArgumentList.Add(Path.Combine(HostDir, "Host.dll"));
            start.ArgumentList.Add(Root);
            using (Process host = Process.Start(start))
            {
                // Both output streams are read in the background before any input is written, so a
                // full pipe cannot block the host while the test is still writing.
                Task<string> output = host.StandardOutput.ReadToEndAsync(), error = host.StandardError.ReadToEndAsync();
                foreach (string line in lines) host.StandardInput.WriteLine(line);
                // Closing input gives the host end of input, which is what lets it finish after
                // the last line.
                host.StandardInput.Close();
                // The host gets up to 120000 ms; if it runs longer, the assertion fails the test.
                Assert.True(host.WaitForExit(120000), "host did not finish");
                // Standard error comes after all of standard output, not interleaved with it, so
                // error text appears at the end of the string.
                return output.Result + error.Result;
            }
        }

        // What the host printed for the n-th input line that reads so (from 0).
        internal static string Answer(string output, string line, int n = 0)
        {
            // The output is split at "\n> ", so each answer must follow a line that starts with ">
            // " and the echoed input. The "\n" added in front lets the first echo split as well.
            // With "> frame\nA\n> place\nB", the parts are "", "frame\nA" and "place\nB".
            string[] parts = ("\n" + output).Split("\n> ");
            // A part matches only when its first line equals the input exactly, so "vst_lod" does
            // not match "vst_lod 5".
            string[] answers = parts.Where(p => p.Split('\n')[0] == line).ToArray();
            Assert.True(answers.Length > n, "no answer to " + line);
            // The echoed line is cut off but the newline after it is kept, so Answer(..., "frame")
            // on the example above gives "\nA"; RefundTests relies on that leading newline.
            return answers[n].Substring(line.Length).TrimEnd();
        }

        /// <summary>
        /// The delete is recursive, so every file the host or the test wrote goes with the folder.
        /// </summary>
        public void Dispose() { Directory.Delete(Root, true); }
    }
}
