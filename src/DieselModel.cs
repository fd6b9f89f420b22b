/*
 * Loads one unit from two files that share a path: an XML ".object" file that picks which named
 * submodels are enabled, and a binary ".model" file made of tagged sections. LoadModel reads a
 * section count, then a header of tag, id and size for each section. It dispatches on the tag to a
 * ModelSection subclass whose Parse reads the payload, then seeks past the declared size. Parsed
 * sections are stored by id, and model data sections are also listed so they can be found by
 * hashed name. The lookup methods return null until Load has filled them, and also when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace DieselModel
{
    /// <summary>
    /// Tag values read from each section header; ParseModelSection builds objects for five of them,
    /// and sections with any other tag are passed over using their size.
    /// </summary>
    public enum ModelSectionTag
    {
        GeometryTag = 2058384083,
        TopologyTag = 1280342547,
        AnimationDataTag = 1572868536,
        BonesTag = 783563895,
        SkinBonesTag = 1707874341,
        AuthorTag = 1982055525,
        MaterialGroupTag = 690449181,
        MaterialTag = 1012162716,
        Object3DTag = 268226816,
        ModelDataTag = 1646341512,
        PassthroughGPTag = -475811382,
        TopologyIPTag = 62272701,
        QuatLinearRotationControllerTag = 1686773868,
        QuatBezRotationControllerTag = 426984869
    }

    /// <summary>
    /// Parse is called with the reader at the start of the section payload. ParseModelSection fills
    /// file_offset, section_id and section_tag after Parse returns. The base Parse reads nothing.
    /// </summary>
    public class ModelSection
    {
        public int file_offset;
        public int section_tag;
        public int section_id;

        public virtual void Parse(BinaryReader br)
        {

        }
    }

    /// <summary>
    /// The payload starts with the id of a topology section, which can be looked up through
    /// GetModelSectionById.
    /// </summary>
    public class TopologyIPModelSection : ModelSection
    {
        public int topology_section_id;
        public override void Parse(BinaryReader br)
        {
            topology_section_id = br.ReadInt32();
        }
    }

    /// <summary>
    /// Holds two section ids, geometry first and then topology, which are read in that order.
    /// </summary>
    public class PassthroughGPModelSection : ModelSection
    {
        public int geometry_section_id;
        public int topology_section_id;

        public override void Parse(BinaryReader br)
        {
            geometry_section_id = br.ReadInt32();
            topology_section_id = br.ReadInt32();
        }
    }

    public class Object3DModelSection : ModelSection
    {
        /// <summary>
        /// GetModelDataByName compares this against the 64-bit hash of a name.
        /// </summary>
        public ulong unique_id;

        public int parent_section_id;

        public float[,] rotation_matrix = new float[4,4];
        public float[] position = new float[3];

        public override void Parse(BinaryReader br)
        {
            unique_id = br.ReadUInt64();
            // A counted list of three-int entries is read and discarded; a count of zero or less
            // reads nothing.
            int entry_count = br.ReadInt32();
            for (int i = 0; i < entry_count; ++i)
            {
                br.ReadInt32();
                br.ReadInt32();
                br.ReadInt32();
            }

            // Sixteen floats are stored row by row, so the first four read fill
            // rotation_matrix[0,0] through [0,3].
            for (int i = 0; i < 4; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    rotation_matrix[i, j] = br.ReadSingle();
                }
            }

            position[0] = br.ReadSingle();
            position[1] = br.ReadSingle();
            position[2] = br.ReadSingle();

            // The parent id comes after the matrix and the position.
            parent_section_id = br.ReadInt32();
        }
    }

    /// <summary>
    /// The payload begins with a complete Object3D record, and what follows depends on the version
    /// read after it.
    /// </summary>
    public class ModelDataModelSection : ModelSection
    {
        public Object3DModelSection object3d;

        public int version;

        public int passthrough_gp_section_id;

        public int topology_ip_section_id;

        public int material_group_section_id;

        public float[] bounds_a = new float[3];
        public float[] bounds_b = new float[3];

        public override void Parse(BinaryReader br)
        {
            object3d = new Object3DModelSection();
            object3d.Parse(br);
            version = br.ReadInt32();
            // Version 6 carries only the bounds and two discarded ints, so the three section id
            // fields keep their default of 0.
            if (version == 6)
            {
                bounds_a[0] = br.ReadSingle();
                bounds_a[1] = br.ReadSingle();
                bounds_a[2] = br.ReadSingle();
                bounds_b[0] = br.ReadSingle();
                bounds_b[1] = br.ReadSingle();
                bounds_b[2] = br.ReadSingle();
                br.ReadInt32();
                br.ReadInt32();
            }
            else
            {
                // For other versions the two section ids come first, followed by a counted list of
                // four-int entries that is read and discarded.
                passthrough_gp_section_id = br.ReadInt32();
                topology_ip_section_id = br.ReadInt32();
                int entry_count = br.ReadInt32();
                for (int i = 0; i < entry_count; ++i)
                {
                    br.ReadInt32();
                    br.ReadInt32();
                    br.ReadInt32();
                    br.ReadInt32();
                }

                br.ReadInt32();

                // The material group id sits between two discarded ints.
                material_group_section_id = br.ReadInt32();

                br.ReadInt32();

                // The two bounds are three floats each, bounds_a first.
                bounds_a[0] = br.ReadSingle();
                bounds_a[1] = br.ReadSingle();
                bounds_a[2] = br.ReadSingle();

                bounds_b[0] = br.ReadSingle();
                bounds_b[1] = br.ReadSingle();
                bounds_b[2] = br.ReadSingle();

                br.ReadInt32();
                br.ReadInt32();
                br.ReadInt32();
            }
        }
    }

    /// <summary>
    /// The payload is item_count, then a table of (size index, type) pairs. One block of item_count
    /// elements follows for each pair, in table order.
    /// </summary>
    public class GeometryModelSection : ModelSection
    {
        /// <summary>
        /// Only Vertex, Normal, UV, VertexColor and VertexSpecular are kept. Any other value,
        /// including UnknownA or numbers not in this enum, goes to the skipping branch.
        /// </summary>
        enum GeometryType
        {
            Vertex = 1,
            Normal = 2,
            UV = 7,
            UnknownA = 15,
            VertexColor = 20,
            VertexSpecular = 21,
        }

        struct GeometryTypeDef
        {
            public uint size;
            public GeometryType type;
        }

        /// <summary>
        /// Bytes per element, indexed by the first value of each type pair, used to skip blocks
        /// that are not kept; for example, index 3 gives 12 bytes.
        /// </summary>
        private static uint[] type_sizes = 
        {
            0,
            4,
            8,
            12,
            16,
            4,
            4,
            8,
            12,
        };

        /// <summary>
        /// Bit mask of the arrays that were filled: 1 vertices, 2 normals, 4 uvs, 8 vertex colors,
        /// 16 vertex specular.
        /// </summary>
        public uint buffer_items;

        public int item_count;

        public float[] vertices;
        public float[] normals;
        public float[] uvs;
        public float[] vertex_colors;
        public float[] vertex_specular;

        public override void Parse(BinaryReader br)
        {
            item_count = br.ReadInt32();
            // An element size of 0 means only a negative count is rejected.
            CheckLength(br, item_count, 0);

            uint num_types = br.ReadUInt32();
            // Each type pair is two uints, 8 bytes, so the whole table must fit in the rest of the
            // stream.
            CheckLength(br, num_types, 8);

            GeometryTypeDef[] defs = new GeometryTypeDef[num_types];

            for (uint i = 0; i < num_types; ++i)
            {
                uint type_index = br.ReadUInt32();
                // Checked before indexing type_sizes, so an out-of-range index becomes
                // InvalidDataException rather than IndexOutOfRangeException.
                if (type_index >= type_sizes.Length)
                {
                    throw new InvalidDataException("Unknown geometry element size index in model file.");
                }
                defs[i].size = type_sizes[type_index];
                defs[i].type = (GeometryType)br.ReadUInt32();
            }

            // Blocks follow in the same order as the pairs, so each one is read or skipped in turn
            // to keep the stream aligned.
            for (uint i = 0; i < num_types; ++i)
            {
                switch (defs[i].type)
                {
                    case GeometryType.Vertex:
                        {
                            // Read as three floats per item, 12 bytes each; for example, 100 items
                            // read 300 floats.
                            buffer_items |= 1;
                            CheckLength(br, item_count, 12);
                            vertices = new float[item_count * 3];
                            for (uint j = 0; j < 3*item_count; ++j)
                            {
                                vertices[j] = br.ReadSingle();
                            }
                        }
                        break;
                    case GeometryType.Normal:
                        {
                            buffer_items |= 2;
                            CheckLength(br, item_count, 12);
                            normals = new float[item_count * 3];
                            for (uint j = 0; j < 3*item_count; ++j)
                            {
                                normals[j] = br.ReadSingle();
                            }
                        }
                        break;
                    case GeometryType.VertexColor:
                        {
                            buffer_items |= 8;
                            CheckLength(br, item_count, 12);
                            vertex_colors = new float[item_count * 3];
                            for (uint j = 0; j < 3*item_count; ++j)
                            {
                                vertex_colors[j] = br.ReadSingle();
                            }
                        }
                        break;
                    case GeometryType.VertexSpecular:
                        {
                            buffer_items |= 16;
                            CheckLength(br, item_count, 12);
                            vertex_specular = new float[item_count * 3];
                            for (uint j = 0; j < 3*item_count; ++j)
                            {
                                vertex_specular[j] = br.ReadSingle();
                            }
                        }
                        break;
                    case GeometryType.UV:
                        {
                            // Two floats per item, with the second negated, so a stored (0.25,
                            // 0.75) becomes (0.25, -0.75).
                            buffer_items |= 4;
                            CheckLength(br, item_count, 8);
                            uvs = new float[2 * item_count];
                            for (uint j = 0; j < 2*item_count; j += 2)
                            {
                                uvs[j] = br.ReadSingle();
                                uvs[j + 1] = -br.ReadSingle();
                            }
                        }
                        break;
                    default:
                        // Skips size times count bytes; for example, size 4 with 100 items moves
                        // ahead 400 bytes.
                        br.BaseStream.Seek(defs[i].size * item_count, SeekOrigin.Current);
                        break;
                }
            }

            // A trailing 8 bytes end the payload and are discarded.
            br.ReadUInt64();
        }

        /// <summary>
        /// Throws when the count is negative or count times element_size is more than the bytes
        /// left between the current position and the end of the stream. The product is computed in
        /// long, so an int count times a small size cannot overflow.
        /// </summary>
        private static void CheckLength(BinaryReader br, long count, long element_size)
        {
            if (count < 0 || count * element_size > br.BaseStream.Length - br.BaseStream.Position)
            {
                throw new InvalidDataException("Section data exceeds the remaining file length.");
            }
        }
    }

    /// <summary>
    /// The payload is a discarded uint, a count of 16-bit indices, a length-prefixed byte block
    /// that is skipped, and a trailing 8 bytes.
    /// </summary>
    public class TopologyModelSection : ModelSection
    {
        public short[] indicies;

        public int index_count;

        public override void Parse(BinaryReader br)
        {
            br.ReadUInt32();

            index_count = br.ReadInt32();
            // Each index is 2 bytes.
            CheckLength(br, index_count, 2);

            indicies = new short[index_count];

            for (uint i = 0; i < index_count; ++i)
            {
                indicies[i] = br.ReadInt16();
            }

            int extra_size = br.ReadInt32();
            // The extra block is checked at 1 byte per element before it is read and dropped.
            CheckLength(br, extra_size, 1);
            br.ReadBytes(extra_size);
            br.ReadUInt64();
        }

        /// <summary>
        /// Same check as the geometry one: a negative count, or more bytes than remain in the
        /// stream, throws InvalidDataException.
        /// </summary>
        private static void CheckLength(BinaryReader br, long count, long element_size)
        {
            if (count < 0 || count * element_size > br.BaseStream.Length - br.BaseStream.Position)
            {
                throw new InvalidDataException("Section data exceeds the remaining file length.");
            }
        }
    }

    public class PD2Model
    {
        /// <summary>
        /// Keyed by section id; a later section with the same id replaces the earlier one.
        /// </summary>
        private Dictionary<int,ModelSection> model_sections = new Dictionary<int, ModelSection>();

        /// <summary>
        /// Holds only model data sections, in file order, for name lookup; duplicates are all kept
        /// here.
        /// </summary>
        private List<ModelDataModelSection> model_data_sections = new List<ModelDataModelSection>();

        /// <summary>
        /// Names collected from the .object file in document order, without removing duplicates.
        /// </summary>
        public List<string> enabled_submodels = new List<string>();

        private string unit_path;
        private string base_path;

        /// <summary>
        /// The paths are joined by plain string concatenation, so base "data/" with unit "units/x"
        /// gives "data/units/x.object"; base_path must carry its own trailing separator.
        /// </summary>
        public PD2Model(string unit_path, string base_path)
        {
            this.unit_path = unit_path;
            this.base_path = base_path;
        }

        public bool Load()
        {
            // A missing file returns false without printing anything.
            if (!File.Exists(base_path + unit_path + ".object") || !File.Exists(base_path + unit_path + ".model"))
            {
                return false;
            }

            // The object file is loaded before the model file, and a failure in either stops the
            // load. Exceptions thrown while reading the model, such as InvalidDataException or
            // EndOfStreamException, are not caught here and reach the caller.
            if (!LoadObject())
            {
               System.Console.WriteLine("Failed to load object file for unit: {0}", unit_path);
                return false;
            }

            if (!LoadModel())
            {
                System.Console.WriteLine("Failed to load model file for unit: {0}", unit_path);
                return false;
            }

            return true;
        }

        public ModelDataModelSection GetModelDataByName(string name)
        {
            // The name is hashed at level 0 and the list is scanned in order, so the first section
            // with that unique_id wins.
            ulong hashval = Utils.Hash64.HashString(name, 0);
            foreach (ModelDataModelSection mds in model_data_sections)
            {
                if (mds.object3d.unique_id == hashval)
                {
                    return mds;
                }
            }
            return null;
        }

        public ModelSection GetModelSectionById(int section_id)
        {
            // Ids of sections with unhandled tags were never stored, so they also give null.
            if (model_sections.ContainsKey(section_id))
            {
                return model_sections[section_id];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A node is added only if shadow_caster is absent or "false", enabled is absent or "true",
        /// there is no lod attribute, and it has a name. The matches are exact and case-sensitive,
        /// so enabled="True" leaves the node out.
        /// </summary>
        private void ParseObjectNode(XmlNode node)
        {
            XmlNode shadow_caster = node.Attributes.GetNamedItem("shadow_caster");
            if (shadow_caster != null && shadow_caster.Value != "false")
            {
                return;
            }

            XmlNode enabled = node.Attributes.GetNamedItem("enabled");
            if (enabled != null && enabled.Value != "true")
            {
                return;
            }

            XmlNode lod = node.Attributes.GetNamedItem("lod");
            if (lod != null)
            {
                return;
            }

            if (node.Attributes.GetNamedItem("name") != null)
            {
                enabled_submodels.Add(node.Attributes.GetNamedItem("name").Value);
            }
        }

        private void ParseLodObject(XmlNode node)
        {
            // Only direct "object" children are visited; other child names are ignored.
            foreach (XmlNode n in node.ChildNodes)
            {
                switch (n.LocalName)
                {
                    case "object":
                        ParseObjectNode(n);
                        break;
                }
            }
        }

        private void ParseGraphicGroup(XmlNode node)
        {
            // A disabled group skips all of its children. Otherwise only direct object and
            // lod_object children are visited.
            XmlNode enabled = node.Attributes.GetNamedItem("enabled");
            if (enabled != null && enabled.Value != "true")
            {
                return;
            }

            foreach (XmlNode n in node.ChildNodes)
            {
                switch (n.LocalName)
                {
                    case "object":
                        ParseObjectNode(n);
                        break;
                    case "lod_object":
                        ParseLodObject(n);
                        break;
                }
            }
        }
        
        private bool LoadObject()
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources named in the document are not fetched while
            // loading.
            doc.XmlResolver = null;
            try
            {
                doc.Load(base_path + unit_path + ".object");

				// Only the first graphics element is used. A file with none fails to load.
				XmlNodeList graphics = doc.GetElementsByTagName("graphics");
				XmlNode graphicsNode = graphics.Item(0);
				if (graphicsNode == null)
				{
					return false;
				}

				foreach (XmlNode n in graphicsNode.ChildNodes)
				{
					switch (n.LocalName)
					{
						case "object":
							ParseObjectNode(n);
							break;

						case "graphic_group":
							ParseGraphicGroup(n);
							break;

						case "lod_object":
							ParseLodObject(n);
							break;
					}
				}
	
                return true;
            }
            catch (XmlException e)
            {
                // Only XML parse errors are reported and turned into false here; other exceptions
                // from doc.Load reach the caller.
                System.Console.WriteLine("Exception when loading object file for unit {0} - {1}", unit_path, e.Message);
                return false;
            }
        }

        /// <summary>
        /// The offset is the payload position just after the 12-byte header. The size is not used
        /// here; LoadModel uses it afterwards to move to the next section.
        /// </summary>
        private void ParseModelSection(int offset, int section_tag, int section_id, int section_size, BinaryReader br)
        {
            ModelSection section = null;

            switch ((ModelSectionTag)section_tag)
            {
                case ModelSectionTag.GeometryTag:
                    {
                        section = new GeometryModelSection();
                        section.Parse(br);
                    }
                    break;
                case ModelSectionTag.TopologyTag:
                    {
                        section = new TopologyModelSection();
                        section.Parse(br);
                    }
                    break;
                case ModelSectionTag.TopologyIPTag:
                    {
                        section = new TopologyIPModelSection();
                        section.Parse(br);
                    }
                    break;
                case ModelSectionTag.PassthroughGPTag:
                    {
                        section = new PassthroughGPModelSection();
                        section.Parse(br);
                    }
                    break;
                case ModelSectionTag.ModelDataTag:
                    {
                        // Model data sections go into both the id dictionary and the name-lookup
                        // list.
                        ModelDataModelSection mds = new ModelDataModelSection();
                        section = mds;
                        mds.Parse(br);
                        model_data_sections.Add(mds);
                    }
                    break;
            }

            // Unhandled tags leave section null, so nothing is stored for them.
            if (section != null)
            {
                section.file_offset = offset;
                section.section_id = section_id;
                section.section_tag = section_tag;
                model_sections[section_id] = section;
            }
        }

        private bool LoadModel()
        {
            using (FileStream fs = new FileStream(base_path + unit_path + ".model", FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                int section_count = br.ReadInt32();
                // When the first int is -1, the next int is discarded and the one after it is the
                // section count. Otherwise the first int is the count.
                if (section_count == -1)
                {
                    br.ReadInt32();
                    section_count = br.ReadInt32();
                }

                for (int s = 0; s < section_count; ++s)
                {
                    int section_tag = br.ReadInt32();
                    int section_id = br.ReadInt32();
                    int section_size = br.ReadInt32();
                    // The position just after the tag, id and size ints is where the payload
                    // starts.
                    long pos = br.BaseStream.Position;
                    ParseModelSection((int)pos, section_tag, section_id, section_size, br);
                    // Seeking from the recorded start lines up the next header whether Parse read
                    // less than the payload, or nothing at all for an unhandled tag. For example,
                    // a payload at 100 with size 40 puts the next header at 140.
                    br.BaseStream.Seek(pos + section_size, SeekOrigin.Begin);
                }
            }

            return true;
        }
    }
}
