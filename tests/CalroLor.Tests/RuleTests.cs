/*
 * Unit tests that call the plug-in's parsing and rule helpers directly, without starting the host.
 * ObjData turns workshop OBJ lines into positions, normals and triangle indices, and decides
 * whether a file counts as a workshop OBJ. MiniJson reads JSON into dictionaries, lists, doubles,
 * bools, strings and null. SpecReader turns that into AssetSpec values with defaults.
 * CollectionRows edits the key:model:label:number figures string. Each refusal is checked by its
 * exception type, and for ObjData also by its exact message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CalroLor.Tests
{
    public class ObjDataTests
    {
        [Fact]
        public void Quad_is_fanned_in_reverse_order_and_mirrored_in_x()
        {
            ObjData data = ObjData.Parse(new[] { "v 1 0 0", "v 2 0 0", "v 2 1 0", "v 1 1 0", "vt 0 0", "vn 1 0 0", "f 1/1/1 2/1/1 3/1/1 4/1/1" });
            // The quad is fanned from its first corner with each triangle reversed: (0,2,1) and
            // (0,3,2) instead of (0,1,2) and (0,2,3).
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, data.Indices.ToArray());
            // x is negated in positions and normals alike, so "v 1 0 0" and "vn 1 0 0" both give x
            // -1.
            Assert.Equal(new[] { -1f, 0f, 0f }, data.Positions[0]);
            Assert.Equal(new[] { -1f, 0f, 0f }, data.Normals[0]);
        }

        [Fact]
        public void Relative_and_absolute_indices_to_one_corner_share_a_vertex()
        {
            // Among three positions, -3 is the first, -1 the third and -2 the second. The second
            // face's corners are therefore positions 0, 2 and 1 with the same UV and normal, and
            // they reuse the three vertices.
            ObjData data = ObjData.Parse(new[] { "v 0 0 0", "v 1 0 0", "v 0 1 0", "vt 0 0", "vn 0 0 1", "f 1/1/1 2/1/1 3/1/1", "f -3/-1/-1 -1/1/1 -2/1/1" });
            Assert.Equal(3, data.Positions.Count);
            // Reversed, the first face gives (0,2,1) and the second, whose corners are 0, 2 and 1,
            // gives (0,1,2).
            Assert.Equal(new[] { 0, 2, 1, 0, 1, 2 }, data.Indices.ToArray());
        }

        [Theory]
        [InlineData("v 0 0", "Incomplete position")]
        [InlineData("vn 0 0", "Incomplete normal")]
        [InlineData("vt 0", "Incomplete texture coordinate")]
        [InlineData("f 1/1/1 2/1/1", "Incomplete face")]
        [InlineData("f 1//1 2//1 3//1", "Workshop faces require position/texture/normal indices")]
        [InlineData("f 1/1 2/1 3/1", "Workshop faces require position/texture/normal indices")]
        [InlineData("f 0/1/1 1/1/1 2/1/1", "OBJ index outside source range")]
        [InlineData("f 1/1/1 2/1/1 4/1/1", "OBJ index outside source range")]
        [InlineData("f 1/1/1 2/2/1 3/1/1", "OBJ index outside source range")]
        [InlineData("v 0 Infinity 0", "Nonfinite OBJ value")]
        [InlineData("v NaN 0 0", "Nonfinite OBJ value")]
        [InlineData("# no faces", "Workshop OBJ has no faces")]
        public void Bad_records_are_refused(string line, string message)
        {
            // The base has three positions, one UV and one normal, so UV 2 and position 4 are out
            // of range, and 0 never is a valid index.
            var lines = new List<string> { "v 0 0 0", "v 1 0 0", "v 0 1 0", "vt 0 0", "vn 0 0 1", line };
            // A valid face is added after any record that is not a face or comment, so only the
            // record under test is bad. For "# no faces", nothing is added and the file has no
            // faces.
            if (!line.StartsWith("f") && !line.StartsWith("#")) lines.Add("f 1/1/1 2/1/1 3/1/1");
            InvalidDataException e = Assert.Throws<InvalidDataException>(() => ObjData.Parse(lines.ToArray()));
            Assert.Equal(message, e.Message);
        }

        [Fact]
        public void Header_counts_only_in_the_first_eight_lines()
        {
            // The header sits on the eighth line, with leading spaces, and still counts. Inserting
            // one line in front moves it to the ninth, where it no longer counts.
            var lines = new List<string> { "", "", "", "", "", "", "", "  # Welded pos+uv+normal, 12 faces" };
            Assert.True(ObjData.IsWorkshop(lines.ToArray()));
            lines.Insert(0, "# comment");
            Assert.False(ObjData.IsWorkshop(lines.ToArray()));
            Assert.True(ObjData.IsWorkshop(new[] { "# Draravo Workshop OBJ" }));
            // Text after the header's last word stops it from matching.
            Assert.False(ObjData.IsWorkshop(new[] { "# Draravo Workshop OBJ v2" }));
        }
    }

    public class MiniJsonTests
    {
        [Fact]
        public void Nested_values_and_escapes_are_read()
        {
            var root = (Dictionary<string, object>)MiniJson.Parse(" {\"a\": [1, -2.5e1, {\"b\": null}], \"c\": true, \"d\": \"q\\\"\\\\\\/\\n\\t\\u00e9\\u0041\"} ");
            var list = (List<object>)root["a"];
            // Every number comes back as a double: 1 as 1.0 and -2.5e1 as -25.0.
            Assert.Equal(new object[] { 1.0, -25.0 }, list.GetRange(0, 2).ToArray());
            Assert.Null(((Dictionary<string, object>)list[2])["b"]);
            Assert.Equal(true, root["c"]);
            Assert.Equal("q\"\\/\n\t\u00e9A", root["d"]);
        }

        [Theory]
        [InlineData("{\"a\": 1} x")]
        [InlineData("{\"a\": 1,}")]
        [InlineData("[1, 2,]")]
        [InlineData("{\"a\" 1}")]
        [InlineData("[1 2]")]
        [InlineData("\"open")]
        public void Malformed_text_is_refused(string text)
        {
            // Text after the value, trailing commas, a missing colon or comma and an unclosed
            // string all throw FormatException.
            Assert.Throws<FormatException>(() => MiniJson.Parse(text));
        }
    }

    public class SpecReaderTests
    {
        [Fact]
        public void Absent_optional_numbers_keep_their_defaults()
        {
            // Only tintG is given, so smoothness 0.04, normalStrength 0.3 and tint red and blue 1
            // are the defaults.
            AssetSpec spec = SpecReader.Asset("{\"tintG\": 0.5}");
            Assert.Equal(0.04f, spec.smoothness);
            Assert.Equal(0.3f, spec.normalStrength);
            Assert.Equal(new[] { 1f, 0.5f, 1f }, new[] { spec.tintR, spec.tintG, spec.tintB });
            // Absent snaps stay null, while an empty array gives an empty list, as the next test
            // shows.
            Assert.Null(spec.snaps);
        }

        [Fact]
        public void Costs_round_half_to_even()
        {
            AssetSpec spec = SpecReader.Asset("{\"stoneCost\": 2.5, \"woodCost\": 3.5}");
            // 2.5 rounds to 2 and 3.5 to 4, each to the even neighbour.
            Assert.Equal(2, spec.stoneCost);
            Assert.Equal(4, spec.woodCost);
        }

        [Fact]
        public void Present_snaps_are_read_even_when_empty()
        {
            Assert.Empty(SpecReader.Asset("{\"snaps\": []}").snaps);
            // Only the first entry, an object, is checked; the number 7 after it is not looked at.
            SnapAnchor anchor = SpecReader.Asset("{\"snaps\": [{\"name\": \"assembly_datum\", \"x\": 1, \"y\": -2, \"z\": 3}, 7]}").snaps[0];
            Assert.Equal("assembly_datum", anchor.name);
            Assert.Equal(new[] { 1f, -2f, 3f }, new[] { anchor.x, anchor.y, anchor.z });
        }

        [Fact]
        public void Json_that_is_not_an_object_gives_null()
        {
            // JSON that parses but is not an object gives null, not an exception.
            Assert.Null(SpecReader.Asset("[1]"));
            Assert.Null(SpecReader.Collection("\"figures\""));
        }
    }

    public class CollectionRowsTests
    {
        [Fact]
        public void A_row_is_appended_to_an_empty_list_and_after_a_final_semicolon()
        {
            // A null list gives just the new row with the number 1. A final ";" is replaced by the
            // "; " separator, not doubled.
            Assert.Equal("b:m.obj:L:1", CollectionRows.Append(null, "b", "m.obj", "L"));
            Assert.Equal("a:x.obj:A:1; b:m.obj:L:1", CollectionRows.Append("a:x.obj:A:1;", "b", "m.obj", "L"));
        }

        [Fact]
        public void A_key_already_present_leaves_the_list_as_it_was()
        {
            // B matches b regardless of case, so the string comes back unchanged, including its
            // tight spacing and final ";".
            Assert.Equal("a:x.obj:A:1;b:y.obj:B:2;", CollectionRows.Append("a:x.obj:A:1;b:y.obj:B:2;", "B", "m.obj", "L"));
        }

        [Theory]
        [InlineData("k:1", "m.obj", "L")]
        [InlineData("k", "m.obj", "L;2")]
        [InlineData("k", "dir/m.obj", "L")]
        [InlineData("k", "dir\\m.obj", "L")]
        [InlineData("k", "m.fbx", "L")]
        public void Separators_folders_and_other_formats_are_refused(string key, string model, string label)
        {
            // A colon in the key, a semicolon in the label, a folder of either kind or an
            // extension other than .obj would break the row format, so each throws
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => CollectionRows.Append("", key, model, label));
        }

        [Fact]
        public void Removal_ignores_case_and_drops_blank_rows()
        {
            // "a" removes the A row regardless of case. The empty row between ";;" and the final
            // one are dropped, and the spaces around the b row are trimmed.
            Assert.Equal("b:y.obj:B:1", CollectionRows.WithoutKeys("A:x.obj:A:1;; b:y.obj:B:1 ;", new[] { "a" }));
            // With no keys to remove, the string is returned as given, final ";" included.
            Assert.Equal("a;", CollectionRows.WithoutKeys("a;", new string[0]));
        }
    }
}
