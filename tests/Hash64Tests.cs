/*
 * Checks the 64-bit name hash and the name lookup built on it. HashString must return fixed values
 * for two names, and GetModelDataByName must find the model data section whose stored unique id
 * equals the hash of the requested name.
 */
using DieselModel;
using DieselModel.Utils;
using Xunit;

namespace DieselModel.Tests
{
    public class Hash64Tests
    {
        [Fact]
        public void HashesAName()
        {
            Assert.Equal(0xaf612bbc207e00bdUL, Hash64.HashString("model"));
            Assert.Equal(0x5368e150b05a5b8cUL, Hash64.HashString("texture"));
        }

        [Fact]
        public void FindsModelDataByName()
        {
            // Each section's unique id is the hash of the name later passed to the lookup.
            byte[] model = PD2ModelTests.ModelFile(false,
                (ModelSectionTag.ModelDataTag, 1, PD2ModelTests.ModelData(Hash64.HashString("body"), 3)),
                (ModelSectionTag.ModelDataTag, 2, PD2ModelTests.ModelData(Hash64.HashString("lid"), 6)));
            PD2Model unit = PD2ModelTests.Unit("<unit><graphics/></unit>", model, out bool loaded);

            Assert.Equal(1, unit.GetModelDataByName("body").section_id);
            Assert.Equal(2, unit.GetModelDataByName("lid").section_id);
            // A name whose hash matches no section gives null rather than an exception.
            Assert.Null(unit.GetModelDataByName("missing"));
        }
    }
}
