/*
 * Checks that the sample result code groups GenerateResultCodeGroupsIfNeeded writes to a folder
 * load back with the same indices, descriptions and codes as ExampleData's groups, compared
 * pairwise.
 */
using System;
using System.IO;
using System.Linq;
using WELRORA.ResultCodes;
using Xunit;

namespace WELRORA.Tests
{
    public class ResultCodesTests
    {
        [Fact]
        public void GeneratedGroupsLoadBackEqualInContent()
        {
            string dir = TestEnvironment.NewFolder();
            ResultCodeGroup.GenerateResultCodeGroupsIfNeeded(dir);

            var expected = ExampleData.GenerateSampleResultCodeGroup();
            // Loaded groups are sorted by index while the expected list is used in its own order,
            // so that list must already be ascending.
            var loaded = ResultCodeGroup.GetResultCodeGroups(dir).OrderBy(g => g.IndexResultCodeGroup).ToList();

            Assert.Equal(expected.Count, loaded.Count);
            for (int i = 0; i < expected.Count; i++)
            {
                Assert.Equal(expected[i].IndexResultCodeGroup, loaded[i].IndexResultCodeGroup);
                Assert.Equal(expected[i].Description, loaded[i].Description);
                Assert.Equal(Describe(expected[i]), Describe(loaded[i]));
            }
        }

        static string Describe(ResultCodeGroup g)
        {
            // Codes are compared as one string of their fields in list order, independent of how
            // their types define equality; a null list gives "".
            return g.ResultCodes == null ? "" : string.Join("|", g.ResultCodes.Select(c =>
                string.Format("{0};{1};{2};{3}", c.IndexResultCode, c.Description, c.FailCode, c.UsePercentage)));
        }
    }
}
