/*
 * End-to-end tests that run the host on a Game folder and check its printed replies and the config
 * files it writes. They cover start-up settings, merging a collection into the figures list,
 * choosing an OBJ importer, finishing statues from sidecars, module costs and snaps, size cycling,
 * what a placed piece stores, lining a ghost up with a placed module, refunds on removal and the
 * vst_lod command. Most tests start from Game.WithStatues, send input lines through Run and read
 * each reply with Game.Answer, which finds it by its echoed input line.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CalroLor.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_binds_seven_settings_and_reads_an_edited_value_back()
        {
            using (Game game = new Game())
            {
                // One figure row is enough for start-up; Run with no lines only starts the host
                // and lets it finish.
                game.Figures("odin:workshop_blank.obj:Odin:1");
                Assert.Contains("[Info   :CalroLor] Statue Workshop 0.3.11 ready", game.Run());
                string path = game.Config("digi.draravo.statueworkshop"), settings = File.ReadAllText(path);
                // These are the seven settings with the defaults the host writes into its own
                // config file on first start.
                foreach (string entry in new[] { "CycleSizeKey = F6", "OdinStandardHeight = 10", "OtherStatueHeightRatio = 0.82", "Lod1ScreenHeight = 0.1", "Lod2ScreenHeight = 0.04", "HideBelowScreenHeight = 0.006", "UseDistanceModels = True" })
                    Assert.Contains(entry, settings);
                // The second run reads the edited file: raising the standard height from 10 to 12
                // scales the Odin statue by 12 / 10 = 1.20, where FinishTests sees 1.00 with the
                // default.
                File.WriteAllText(path, settings.Replace("OdinStandardHeight = 10", "OdinStandardHeight = 12"));
                Assert.Contains("scale (1.20, 1.20, 1.20)", game.Run("build DraravoStatue_odin"));
            }
        }
    }

    public class CollectionTests
    {
        [Fact]
        public void Collection_appends_new_keys_keeps_old_ones_and_removes_replaced_ones()
        {
            using (Game game = new Game())
            {
                // The figures list starts with two rows; "old" is the key the collection names in
                // replaceKeys.
                game.Figures("placeholder:placeholder.obj:Placeholder Statue:1; old:placeholder.obj:Old:1");
                game.Box("guard.obj", -0.5f, 0f, -0.5f, 0.5f, 2f, 0.5f);
                game.Write("guard.obj.statue.json", "{}");
                string collection = Path.Combine(game.Plugins, "CalroLor", "collection.json");
                // guard is new, so it is appended. PLACEHOLDER matches the existing placeholder
                // row, ignoring case, so that row keeps its own label. replaceKeys removes the row
                // whose key is old.
                File.WriteAllText(collection, "{\"figures\": [{\"key\": \"guard\", \"model\": \"guard.obj\", \"label\": \"Guard\"}, {\"key\": \"PLACEHOLDER\", \"model\": \"guard.obj\", \"label\": \"Other\"}], \"replaceKeys\": [\"Old\"]}");
                string output = game.Run("build DraravoStatue_guard");
                Assert.Contains("Piece DraravoStatue_guard \"Guard\"", output);
                // Compared with 319, the old row is gone and guard has been added after "; " with
                // the number 1.
                Assert.Contains("Figures = placeholder:placeholder.obj:Placeholder Statue:1; guard:guard.obj:Guard:1\n", File.ReadAllText(game.Config("digi.draravo.statues")));
                // An empty label makes the entry incomplete, and start-up then stops before it
                // logs ready.
                File.WriteAllText(collection, "{\"figures\": [{\"key\": \"wolf\", \"model\": \"guard.obj\", \"label\": \"\"}]}");
                output = game.Run();
                Assert.Contains("InvalidDataException: Incomplete collection entry", output);
                Assert.DoesNotContain("ready", output);
            }
        }
    }

    public class ImportTests
    {
        [Fact]
        public void Workshop_obj_keeps_its_uvs_and_a_plain_obj_goes_to_the_base_importer()
        {
            using (Game game = new Game())
            {
                // The four corners repeat the same position, UV and normal in both faces, so they
                // give 4 vertices. The quad gives 2 triangles and the second face 1, which is 3 in
                // all.
                game.Write("quad.obj", "# Draravo Workshop OBJ\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nvn 0 0 1\nf 1/1/1 2/2/1 3/3/1 4/4/1\nf 1/1/1 3/3/1 4/4/1\n");
                // The plain box has 8 positions and 6 quads, so 12 triangles. The line comes from
                // the DraravoStatues log source with planar UVs, not from CalroLor.
                game.Box("plain.obj", -1f, 0f, -1f, 1f, 1f, 1f, false);
                game.Figures("quad:quad.obj:Quad:1; plain:plain.obj:Plain:1");
                string output = game.Run();
                Assert.Contains("[Info   :CalroLor] Imported quad with authored UVs: 4 vertices, 3 triangles.", output);
                Assert.Contains("[Info   :DraravoStatues] Imported plain with planar UVs: 8 vertices, 12 triangles.", output);
                Assert.DoesNotContain("Imported plain with authored", output);
            }
        }
    }

    public class FinishTests
    {
        [Fact]
        public void Statue_is_sized_and_finished_from_its_sidecar()
        {
            using (Game game = Game.WithStatues())
            {
                game.Box("bad.obj", -0.5f, 0f, -0.5f, 0.5f, 2f, 0.5f);
                // The albedo path climbs out of the Models folder, which the last run refuses.
                game.Write("bad.obj.statue.json", "{\"albedo\": \"../stone.png\"}");
                // A sidecar found twice is taken from the base add-on's folder, else refused as ambiguous.
                game.Box("twin.obj", -0.5f, 0f, -0.5f, 0.5f, 2f, 0.5f);
                game.Write("twin.obj.statue.json", "{\"albedo\": \"missing.png\"}");
                // This copy in the DraravoStatues plug-in folder is the one used. It names no
                // albedo, so twin ends up with texture none, not the missing.png named in the
                // Models copy.
                File.WriteAllText(Path.Combine(game.Plugins, "DraravoStatues", "twin.obj.statue.json"), "{}");
                Directory.CreateDirectory(Path.Combine(game.Root, "BepInEx", "config", "DraravoStatues", "models"));
                // A second sidecar for bad under config/DraravoStatues/models makes its metadata
                // ambiguous, and that is reported before the escaping path is.
                File.WriteAllText(Path.Combine(game.Root, "BepInEx", "config", "DraravoStatues", "models", "bad.obj.statue.json"), "{}");
                game.Figures(Game.StatueRows + "; bad:bad.obj:Bad:1; twin:twin.obj:Twin:1");
                string output = game.Run("build DraravoStatue_odin", "build DraravoStatue_plain", "build DraravoStatue_twin");
                string odin = Game.Answer(output, "build DraravoStatue_odin");
                // With the default standard height of 10, the Odin statue keeps scale 1.
                Assert.Contains("scale (1.00, 1.00, 1.00)", odin);
                Assert.Contains("Part statue_figure shown material \"Workshop carved stone\" texture stone.png 4x2", odin);
                // ownBase is true in odin's sidecar, so the plinth is hidden.
                Assert.Contains("Part statue_plinth hidden", odin);
                // The three screen heights are the default Lod1ScreenHeight, Lod2ScreenHeight and
                // HideBelowScreenHeight from the settings.
                Assert.Contains("LODGroup on statue_figure: 3 levels 0.1/1 0.04/1 0.006/1", odin);
                Assert.Contains("Collider MeshCollider on workshop_collision", odin);
                // A statue other than Odin gets the OtherStatueHeightRatio default of 0.82 as its
                // scale.
                Assert.Contains("scale (0.82, 0.82, 0.82)", Game.Answer(output, "build DraravoStatue_plain"));
                Assert.Contains("Statue asset setup failed for bad: System.IO.InvalidDataException: Ambiguous statue finish metadata for bad.obj", output);
                Assert.Contains("Part statue_figure shown material \"Workshop carved stone\" texture none", Game.Answer(output, "build DraravoStatue_twin"));
                // With the second sidecar gone, bad's only sidecar is the Models one, and the
                // fresh run refuses its "../stone.png".
                File.Delete(Path.Combine(game.Root, "BepInEx", "config", "DraravoStatues", "models", "bad.obj.statue.json"));
                Assert.Contains("Statue asset setup failed for bad: System.IO.InvalidDataException: Asset texture escapes model folder", game.Run());
            }
        }
    }

    public class ModuleTests
    {
        [Fact]
        public void Modules_cost_their_stone_and_wood_and_snap_at_datum_and_joints()
        {
            using (Game game = Game.WithStatues())
            {
                game.Box("arm.obj", -0.5f, 0f, -0.5f, 0.5f, 1f, 0.5f);
                // The arm's only snap is named hand and it has no assembly_datum, so its setup
                // fails, which the last assertion checks.
                game.Write("arm.obj.statue.json", "{\"family\": \"Guard\", \"pieceKind\": \"Arm\", \"stoneCost\": 2, \"assemblyHeight\": 2, \"figureHeight\": 2, \"snaps\": [{\"name\": \"hand\"}]}");
                game.Figures(Game.StatueRows + "; arm:arm.obj:Arm:1");
                string output = game.Run("build DraravoStatue_legs", "build DraravoStatue_torso");
                string legs = Game.Answer(output, "build DraravoStatue_legs"), torso = Game.Answer(output, "build DraravoStatue_torso");
                // The legs cost 4 Stone and 2 Wood, as written by Game.Module.
                Assert.Contains("Guard lower body, carved in grey stone. 4 Stone and 2 Wood at every size.", legs);
                Assert.Contains("Cost: 4 Stone, 2 Wood | comfort 0", legs);
                // The datum y of 0 in the legs' sidecar shows as 0, and the torso's -1 shows as -9
                // at 402. The joint sits 9 above the datum in both.
                Assert.Contains("Snap workshop_snap_assembly_datum at (0.00, 0.00, 0.00)\nSnap workshop_snap_joint_1.000 at (0.00, 9.00, 0.00)", legs);
                Assert.Contains("Guard torso, carved in grey stone. 6 Stone at every size.", torso);
                // With a wood cost of 0, Wood is left out of both the description and the cost
                // line.
                Assert.Contains("Cost: 6 Stone | comfort 1", torso);
                Assert.Contains("Snap workshop_snap_assembly_datum at (0.00, -9.00, 0.00)\nSnap workshop_snap_joint_1.000 at (0.00, 0.00, 0.00)", torso);
                Assert.Contains("Statue asset setup failed for arm: System.IO.InvalidDataException: Statue module requires one assembly_datum snap", output);
            }
        }
    }

    public class SizeTests
    {
        [Fact]
        public void Cycle_key_steps_the_sizes_and_wraps()
        {
            using (Game game = Game.WithStatues())
            {
                // Each "frame" prints one HUD line, and each F6 moves to the next size. The fourth
                // press wraps from Small back to Standard. Large (12.3 m) is 1.5 times Standard
                // (8.2 m), and Monument (16.4 m) is twice it.
                string output = game.Run("build DraravoStatue_plain", "frame", "key F6", "frame", "key F6", "frame", "key F6", "frame", "key F6", "frame");
                Assert.Equal(new[] { "Standard  |  8.2 m assembly  |  F6: change size", "Large  |  12.3 m assembly  |  F6: change size", "Monument  |  16.4 m assembly  |  F6: change size", "Small  |  3.3 m assembly  |  F6: change size", "Standard  |  8.2 m assembly  |  F6: change size" },
                    output.Split('\n').Where(l => l.StartsWith("[HUD] ")).Select(l => l.Substring(6)));
                // Once the key is set to F7, pressing F6 changes nothing and F7 steps the size, as
                // the two HUD lines show.
                File.WriteAllText(game.Config("digi.draravo.statueworkshop"), "[Placement]\nCycleSizeKey = F7\n");
                output = game.Run("build DraravoStatue_plain", "key F6", "frame", "key F7", "frame");
                Assert.Contains("[HUD] Standard  |  8.2 m assembly  |  F7: change size\n", output);
                Assert.Contains("[HUD] Large  |  12.3 m assembly  |  F7: change size\n", output);
            }
        }
    }

    public class PlaceTests
    {
        [Fact]
        public void Placed_statue_takes_the_size_and_records_what_was_paid()
        {
            using (Game game = Game.WithStatues())
            {
                // F6 sets the legs to Large (size 1.5) before the first place. nocost then turns
                // on free placement for the second place, and it stays on when the plain statue is
                // built at Standard.
                string output = game.Run("build DraravoStatue_legs", "key F6", "frame", "place", "nocost", "place", "build DraravoStatue_plain", "frame", "place");
                // 1.23 is 0.82 × 1.5. The ZDO in the stub prints its keys in ordinal order, so the
                // draravo keys come before scale.
                Assert.Contains("scale (1.23, 1.23, 1.23) | draravo_statue_size=1.5 draravo_statue_stone_paid=4 draravo_statue_wood_paid=2 scale=", Game.Answer(output, "place", 0));
                // Placed with nocost on, the keys are still written, but with 0 paid.
                Assert.Contains("| draravo_statue_size=1.5 draravo_statue_stone_paid=0 draravo_statue_wood_paid=0 scale=", Game.Answer(output, "place", 1));
                // At size 1 the plain statue records no paid keys at all.
                Assert.Contains("scale (0.82, 0.82, 0.82) | draravo_statue_size=1 scale=", Game.Answer(output, "place", 2));
            }
        }
    }

    public class AlignTests
    {
        [Fact]
        public void Module_ghost_lines_up_with_a_placed_module_of_its_family()
        {
            using (Game game = Game.WithStatues())
            {
                // The legs are placed at Large and turned 30. The torso then gets one more F6 and
                // is aimed first away from the legs and then at them. It is framed again while
                // AltPlace is held. Last, the wolf, a module of another family, is framed.
                string output = game.Run("build DraravoStatue_legs", "look 2 2 -10 2 0 0", "key F6", "rotate 30", "frame", "place",
                    "build DraravoStatue_torso", "rotate -30", "look 2 2 -10 -20 0 -10", "key F6", "frame", "look 2 4 -10 2 4 0", "frame",
                    "hold AltPlace", "frame", "release AltPlace", "build DraravoStatue_wolf", "frame");
                // The size carries over from the legs, so one F6 on the torso moves it from Large
                // to Monument.
                Assert.Contains("[HUD] Monument  |", Game.Answer(output, "frame", 1));
                string lined = Game.Answer(output, "frame", 2);
                Assert.Contains("[HUD] Large  |  lined up with the part you aim at  |  hold Shift to place freely", lined);
                // Lined up with the legs, the ghost takes their Large size and 30 turn. Its height
                // of 11.07 is the legs' joint height of 9 times 1.23.
                Assert.Contains("Ghost DraravoStatue_torso(Clone) at (2.00, 11.07, 0.00) turned 30 scale (1.23, 1.23, 1.23)", lined);
                Assert.Contains("[HUD] Large  |  12.3 m assembly  |  F6: change size\nGhost DraravoStatue_torso(Clone) at (2.00, 4.00, ", Game.Answer(output, "frame", 3));
                // Holding AltPlace places freely, so the ghost keeps its own turn of 0.
                Assert.Contains(" turned 0 ", Game.Answer(output, "frame", 3));
                // The wolf is of another family, so it shows the normal size line, not the
                // lined-up one.
                Assert.Contains("[HUD] Standard  |  8.2 m assembly  |  F6: change size\nGhost DraravoStatue_wolf(Clone) at (2.00, 4.00, ", Game.Answer(output, "frame", 4));
            }
        }
    }

    public class RefundTests
    {
        [Fact]
        public void Removing_a_module_gives_back_what_was_paid()
        {
            using (Game game = Game.WithStatues())
            {
                // The first legs are placed with costs paid. The first nocost makes the second
                // legs free, and the second nocost turns paying back on for the plain statue.
                string output = game.Run("build DraravoStatue_legs", "frame", "place", "remove", "nocost", "frame", "place", "remove",
                    "nocost", "build DraravoStatue_plain", "frame", "place", "remove");
                // Both Equal checks include the leading newline that Game.Answer keeps.
                Assert.Equal("\nDropped 4 Stone\nDropped 2 Wood\nRemoved", Game.Answer(output, "remove", 0));
                Assert.Equal("\nRemoved", Game.Answer(output, "remove", 1));
                // The plain statue has no module sidecar; its refund of 20 Stone comes from the
                // base add-on's own cost.
                Assert.Equal("\nDropped 20 Stone\nRemoved", Game.Answer(output, "remove", 2));
            }
        }
    }

    public class DiagTests
    {
        [Fact]
        public void Lod_command_reports_forces_and_restores_levels()
        {
            using (Game game = Game.WithStatues())
            {
                // vst_lod reports on nearby statues and "vst_lod 50 1" forces level 1 within 50 m.
                // A second report then shows the forced state, and "auto" restores it. Two
                // malformed forms follow, then the camera moves far off before "vst_lod 5".
                string output = game.Run("build DraravoStatue_odin", "frame", "place", "vst_lod", "vst_lod 50 1", "vst_lod", "vst_lod 50 auto", "vst_lod abc", "vst_lod 50 9", "look 500 2 500 600 0 600", "vst_lod 5");
                string report = Game.Answer(output, "vst_lod", 0);
                Assert.Contains("DraravoStatue_odin d=10.198 pos=(0,", report);
                Assert.Contains(" scale=(1,1,1) active=True", report);
                // The size of 2.5 is the height of the odin box from WithStatues.
                Assert.Contains("LODGroup on statue_figure enabled=True size=2.5 (11.25 m)", report);
                Assert.Contains("forced level 1 on 2 LODGroup(s)", Game.Answer(output, "vst_lod 50 1"));
                string forced = Game.Answer(output, "vst_lod", 1);
                // While level 1 is forced, only the workshop_lod1 part is visible, though all
                // three stay on and active.
                Assert.Contains("  statue_figure on=True act=True visible=False", forced);
                Assert.Contains("  workshop_lod1 on=True act=True visible=True", forced);
                Assert.Contains("  workshop_lod2 on=True act=True visible=False", forced);
                Assert.Contains("auto restored on 2 LODGroup(s)", Game.Answer(output, "vst_lod 50 auto"));
                Assert.Contains("vst_lod: usage vst_lod [radius m] [0|1|2|auto]", Game.Answer(output, "vst_lod abc"));
                Assert.Contains("vst_lod: level must be 0, 1, 2 or auto", Game.Answer(output, "vst_lod 50 9"));
                Assert.Contains("vst_lod: no Draravo statue within 5 m.", Game.Answer(output, "vst_lod 5"));
            }
        }
    }
}
