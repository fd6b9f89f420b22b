/*
 * Loads one unit from the command line and reports, for each enabled submodel, its model data and
 * the geometry and topology reached through that data's passthrough section. Control runs from the
 * argument check to Load, then to a name lookup, then to id lookups that follow section ids stored
 * inside each section. The exit code is 0 on success, 1 when Load fails and 2 on wrong arguments.
 */
using System;
using DieselModel;

namespace DieselModel.Example
{
    public class Program
    {
        /// <summary>
        /// Loads the unit at args[0] + args[1] and prints each enabled submodel's model data.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: example <base_path> <unit_path>");
                return 2;
            }

            // The constructor takes the unit path first and the base path second, the reverse of
            // the command-line order.
            PD2Model unit = new PD2Model(args[1], args[0]);
            if (!unit.Load())
            {
                Console.WriteLine("Could not load unit {0} from {1}", args[1], args[0]);
                return 1;
            }

            foreach (string name in unit.enabled_submodels)
            {
                // Null means no model data section matches this name, so the submodel is reported
                // as such and the loop moves on.
                ModelDataModelSection mds = unit.GetModelDataByName(name);
                if (mds == null)
                {
                    Console.WriteLine("{0}: no model data", name);
                    continue;
                }

                Console.WriteLine("{0}: section {1}, position ({2}), bounds ({3}) to ({4})", name, mds.section_id,
                    string.Join(", ", mds.object3d.position), string.Join(", ", mds.bounds_a), string.Join(", ", mds.bounds_b));

                // The as-cast yields null both when the id is absent and when it names a section
                // of another type, so either case skips the geometry and topology lines.
                PassthroughGPModelSection pgp = unit.GetModelSectionById(mds.passthrough_gp_section_id) as PassthroughGPModelSection;
                if (pgp == null)
                {
                    continue;
                }

                GeometryModelSection geometry = unit.GetModelSectionById(pgp.geometry_section_id) as GeometryModelSection;
                if (geometry != null)
                {
                    // Each attribute is reported only as present or absent, by testing its array
                    // for null.
                    Console.WriteLine("    {0} vertices, normals: {1}, uvs: {2}, vertex colours: {3}", geometry.item_count,
                        geometry.normals != null, geometry.uvs != null, geometry.vertex_colors != null);
                }

                TopologyModelSection topology = unit.GetModelSectionById(pgp.topology_section_id) as TopologyModelSection;
                if (topology != null)
                {
                    Console.WriteLine("    {0} indices", topology.index_count);
                }
            }

            return 0;
        }
    }
}
