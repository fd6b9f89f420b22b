/*
 * Builds object XML and binary model files in memory, writes them to a temp folder and loads them
 * through PD2Model, then asserts on the parsed sections and the list of enabled submodels. Bytes
 * wraps a BinaryWriter, ModelFile frames section bodies in the file layout, and ModelData and
 * Topology write individual bodies. Unit performs the load the way a caller does, and Hash64Tests
 * reuses these helpers.
 */
using System;
using System.IO;
using DieselModel;
using Xunit;

namespace DieselModel.Tests
{
    public class PD2ModelTests
    {
        const string plain_object = "<unit><graphics><object name=\"a\"/></graphics></unit>";

        /// <summary>
        /// Writes test.object and test.model to a new temp folder and loads them as a caller does.
        /// </summary>
        public static PD2Model Unit(string object_xml, byte[] model, out bool loaded)
        {
            // Each call gets a fresh temp folder, so tests share no files; the trailing separator
            // lets paths be built by plain concatenation.
            string base_path = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
            File.WriteAllText(base_path + "test.object", object_xml);
            File.WriteAllBytes(base_path + "test.model", model);
            // Load reads the test.object and test.model pair written above.
            PD2Model unit = new PD2Model("test", base_path);
            loaded = unit.Load();
            return unit;
        }

        public static byte[] Bytes(Action<BinaryWriter> write)
        {
            // ToArray works even after the writer has closed the stream, and disposing the writer
            // first ensures all written bytes are in it.
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                write(bw);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Layout: an optional extended header, the section count, then for each section its tag,
        /// id, body length in bytes and the body. Integers are 4-byte little-endian, so a file with
        /// no sections is just a zero count.
        /// </summary>
        public static byte[] ModelFile(bool extended, params (ModelSectionTag tag, int id, byte[] body)[] sections)
        {
            return Bytes(w =>
            {
                if (extended)
                {
                    // A leading -1 marks the extended header, and the value 12345 after it is one
                    // the loader must read past.
                    w.Write(-1);
                    w.Write(12345);
                }
                w.Write(sections.Length);
                foreach (var s in sections)
                {
                    w.Write((int)s.tag);
                    w.Write(s.id);
                    // The stored length lets the loader skip bodies of tags it does not know.
                    w.Write(s.body.Length);
                    w.Write(s.body);
                }
            });
        }

        /// <summary>
        /// An Object3D with one skipped entry, the matrix 0..15, position (1, 2, 3) and parent 7,
        /// then bounds (-1, -2, -3) and (4, 5, 6). Other versions link passthrough 11, topology 12
        /// and material group 13.
        /// </summary>
        public static byte[] ModelData(ulong unique_id, int version)
        {
            return Bytes(w =>
            {
                // The 8-byte unique id is what name lookups compare against a name's hash.
                w.Write(unique_id);
                // An entry count of 1 followed by that entry's three zero ints.
                w.Write(1); w.Write(0); w.Write(0); w.Write(0);
                for (int i = 0; i < 16; ++i)
                {
                    // Sixteen floats 0..15 fill the matrix row by row, so rotation_matrix[1, 2]
                    // reads 1 * 4 + 2 = 6, as ModelDataLayouts asserts.
                    w.Write((float)i);
                }
                w.Write(1f); w.Write(2f); w.Write(3f);
                w.Write(7);
                // Version 6 leaves out the link block and the final int, so the reader must branch
                // on this value.
                w.Write(version);
                if (version != 6)
                {
                    // Passthrough 11 and topology 12; material group 13 comes three ints later,
                    // between zero fillers.
                    w.Write(11); w.Write(12);
                    w.Write(1); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                    w.Write(0); w.Write(13); w.Write(0);
                }
                w.Write(-1f); w.Write(-2f); w.Write(-3f);
                w.Write(4f); w.Write(5f); w.Write(6f);
                // Two zero ints follow the bounds in every version, and versions other than 6 add
                // a third.
                w.Write(0); w.Write(0);
                if (version != 6)
                {
                    w.Write(0);
                }
            });
        }

        /// <summary>
        /// The count is written apart from the indices, so BadSections can declare 1000 indices
        /// while writing none.
        /// </summary>
        static byte[] Topology(int index_count, params short[] indices)
        {
            return Bytes(w =>
            {
                w.Write(0u);
                w.Write(index_count);
                foreach (short i in indices)
                {
                    w.Write(i);
                }
                w.Write(2); w.Write((short)0);
                w.Write(0UL);
            });
        }

        [Fact]
        public void LoadsAUnit()
        {
            byte[] model = ModelFile(false, (ModelSectionTag.TopologyTag, 5, Topology(3, 0, 1, 2)));
            PD2Model unit = Unit("<unit><graphics><object name=\"body\"/><object name=\"off\" enabled=\"false\"/>"
                + "<object name=\"lid\" enabled=\"true\"/></graphics></unit>", model, out bool loaded);

            Assert.True(loaded);
            // enabled="false" drops an object, while enabled="true" and a missing attribute both
            // keep it, in XML order.
            Assert.Equal(new[] { "body", "lid" }, unit.enabled_submodels);
            Assert.Equal(new short[] { 0, 1, 2 }, ((TopologyModelSection)unit.GetModelSectionById(5)).indicies);
        }

        [Fact]
        public void ReadsSectionsById()
        {
            // Two items of: vertices, a skipped 12-byte type 15, normals, UVs, colours, specular.
            byte[] geometry = Bytes(w =>
            {
                w.Write(2);
                w.Write(6u);
                // Each pair is a size index and a type; the skipped type 15 with size index 3
                // takes 12 bytes, i.e. 3 floats, and size index 2 gives the 2-float UVs.
                foreach (uint[] def in new[] { new uint[] { 3, 1 }, new uint[] { 3, 15 }, new uint[] { 3, 2 }, new uint[] { 2, 7 }, new uint[] { 3, 20 }, new uint[] { 3, 21 } })
                {
                    w.Write(def[0]);
                    w.Write(def[1]);
                }
                for (int block = 0; block < 6; ++block)
                {
                    // There is one block per declaration with item_count entries each: the UV
                    // block (block 3) holds 2 × 2 = 4 floats and the others 2 × 3 = 6. Every value
                    // is block * 10 + i, so normals (block 2) read 20..25.
                    for (int i = 0; i < (block == 3 ? 4 : 6); ++i)
                    {
                        w.Write(block * 10f + i);
                    }
                }
                w.Write(0UL);
            });
            byte[] model = ModelFile(false,
                (ModelSectionTag.GeometryTag, 1, geometry),
                (ModelSectionTag.PassthroughGPTag, 2, Bytes(w => { w.Write(1); w.Write(3); })),
                (ModelSectionTag.TopologyIPTag, 4, Bytes(w => w.Write(3))));
            PD2Model unit = Unit(plain_object, model, out bool loaded);

            GeometryModelSection g = (GeometryModelSection)unit.GetModelSectionById(1);
            // The offset is 4 bytes of section count plus the 12-byte tag, id and length header,
            // which is where the first body starts.
            Assert.Equal(16, g.file_offset);
            Assert.Equal(1, g.section_id);
            Assert.Equal((int)ModelSectionTag.GeometryTag, g.section_tag);
            Assert.Equal(2, g.item_count);
            Assert.Equal(31u, g.buffer_items);
            Assert.Equal(new float[] { 0, 1, 2, 3, 4, 5 }, g.vertices);
            Assert.Equal(new float[] { 20, 21, 22, 23, 24, 25 }, g.normals);
            // The second UV component comes back negated: 31 and 33 were written, and -31 and -33
            // are read.
            Assert.Equal(new float[] { 30, -31, 32, -33 }, g.uvs);
            Assert.Equal(new float[] { 40, 41, 42, 43, 44, 45 }, g.vertex_colors);
            Assert.Equal(new float[] { 50, 51, 52, 53, 54, 55 }, g.vertex_specular);

            PassthroughGPModelSection pgp = (PassthroughGPModelSection)unit.GetModelSectionById(2);
            Assert.Equal(1, pgp.geometry_section_id);
            Assert.Equal(3, pgp.topology_section_id);
            // The TopologyIP body is a single int naming a topology section id.
            Assert.Equal(3, ((TopologyIPModelSection)unit.GetModelSectionById(4)).topology_section_id);
            // An absent id gives null rather than an exception.
            Assert.Null(unit.GetModelSectionById(99));
        }

        [Fact]
        public void ObjectNodeAndGroupRules()
        {
            string xml = "<unit><graphics>"
                + "<object name=\"plain\"/>"
                + "<object name=\"shadow\" shadow_caster=\"true\"/>"
                + "<object name=\"not_shadow\" shadow_caster=\"false\"/>"
                + "<object name=\"lod\" lod=\"1\"/>"
                + "<object/>"
                + "<graphic_group><object name=\"grouped\"/><lod_object><object name=\"grouped_lod\"/></lod_object></graphic_group>"
                + "<graphic_group enabled=\"false\"><object name=\"off\"/><lod_object><object name=\"off_lod\"/></lod_object></graphic_group>"
                + "<lod_object><object name=\"top_lod\"/><object name=\"top_lod_off\" enabled=\"no\"/></lod_object>"
                + "</graphics><graphics><object name=\"second_graphics\"/></graphics></unit>";
            PD2Model unit = Unit(xml, ModelFile(false), out bool loaded);

            Assert.True(loaded);
            // Traced through the XML: shadow_caster="true" drops an object but "false" keeps it.
            // Objects with a lod attribute or no name are dropped, and so is everything inside a
            // disabled graphic_group. Enabled objects under lod_object count, both inside a group
            // and at top level, and enabled="no" also disables. Only the first graphics element is
            // read, so second_graphics is absent.
            Assert.Equal(new[] { "plain", "not_shadow", "grouped", "grouped_lod", "top_lod" }, unit.enabled_submodels);
        }

        [Fact]
        public void ExtendedHeaderAndUnknownTagSkippedBySize()
        {
            // The unknown tag has a 7-byte body, so section 3 is found only if the reader advances
            // by exactly the stored length.
            byte[] model = ModelFile(true,
                ((ModelSectionTag)12345, 1, new byte[] { 1, 2, 3, 4, 5, 6, 7 }),
                (ModelSectionTag.TopologyTag, 3, Topology(1, 42)));
            PD2Model unit = Unit(plain_object, model, out bool loaded);

            Assert.True(loaded);
            // Sections with unknown tags are skipped and not stored under their id.
            Assert.Null(unit.GetModelSectionById(1));
            Assert.Equal(new short[] { 42 }, ((TopologyModelSection)unit.GetModelSectionById(3)).indicies);
        }

        [Fact]
        public void ModelDataLayouts()
        {
            byte[] model = ModelFile(false,
                (ModelSectionTag.ModelDataTag, 1, ModelData(100, 6)),
                (ModelSectionTag.ModelDataTag, 2, ModelData(200, 3)));
            PD2Model unit = Unit(plain_object, model, out bool loaded);

            foreach (int id in new[] { 1, 2 })
            {
                ModelDataModelSection mds = (ModelDataModelSection)unit.GetModelSectionById(id);
                // Section 1 was written with id 100 and section 2 with 200, hence id * 100.
                Assert.Equal((ulong)id * 100, mds.object3d.unique_id);
                Assert.Equal(6f, mds.object3d.rotation_matrix[1, 2]);
                Assert.Equal(new[] { 1f, 2f, 3f }, mds.object3d.position);
                Assert.Equal(7, mds.object3d.parent_section_id);
                Assert.Equal(new[] { -1f, -2f, -3f }, mds.bounds_a);
                Assert.Equal(new[] { 4f, 5f, 6f }, mds.bounds_b);
            }

            ModelDataModelSection v6 = (ModelDataModelSection)unit.GetModelSectionById(1);
            // Version 6 carries no link block, so all three links stay 0.
            Assert.Equal(new[] { 0, 0, 0 }, new[] { v6.passthrough_gp_section_id, v6.topology_ip_section_id, v6.material_group_section_id });
            ModelDataModelSection v3 = (ModelDataModelSection)unit.GetModelSectionById(2);
            Assert.Equal(new[] { 11, 12, 13 }, new[] { v3.passthrough_gp_section_id, v3.topology_ip_section_id, v3.material_group_section_id });
        }

        /// <summary>
        /// Each body declares more data than it holds or uses a size index past the table;
        /// Topology(1000) claims 1000 indices but writes none.
        /// </summary>
        public static TheoryData<ModelSectionTag, byte[]> BadSections = new TheoryData<ModelSectionTag, byte[]>
        {
            // A vertex block of 1000 items in a file far too short.
            { ModelSectionTag.GeometryTag, Bytes(w => { w.Write(1000); w.Write(1u); w.Write(3u); w.Write(1u); }) },
            // A size index past the table.
            { ModelSectionTag.GeometryTag, Bytes(w => { w.Write(1); w.Write(1u); w.Write(9u); w.Write(1u); }) },
            { ModelSectionTag.TopologyTag, Topology(1000) },
        };

        [Theory]
        [MemberData(nameof(BadSections))]
        public void BadCountOrSizeIndexRaisesInvalidData(ModelSectionTag tag, byte[] body)
        {
            // These failures surface as an InvalidDataException thrown from Load, not as a false
            // return.
            Assert.Throws<InvalidDataException>(() => Unit(plain_object, ModelFile(false, (tag, 1, body)), out bool loaded));
        }

        [Fact]
        public void MissingFileMalformedXmlOrNoGraphicsFailsToLoad()
        {
            // Malformed XML makes Load return false rather than throw.
            Unit("<unit><graphics>", ModelFile(false), out bool malformed);
            Assert.False(malformed);
            // A unit without a graphics element fails to load.
            Unit("<unit><network/></unit>", ModelFile(false), out bool no_graphics);
            Assert.False(no_graphics);

            string base_path = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
            File.WriteAllText(base_path + "test.object", plain_object);
            // Only the object file exists here, and the missing model file makes Load return
            // false.
            Assert.False(new PD2Model("test", base_path).Load());
        }
    }
}
