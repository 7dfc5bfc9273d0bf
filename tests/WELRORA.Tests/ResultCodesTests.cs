using System;
using System.IO;
using System.Linq;
using WELRORA.ResultCodes;
using Xunit;

namespace WELRORA.Tests
{
    public class ResultCodesTests
    {
        static ResultCodesTests()
        {
            // WPF registers the pack scheme of resource URIs; the tests run without WPF.
            if (!UriParser.IsKnownScheme("pack"))
            {
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            }
        }

        [Fact]
        public void GeneratedGroupsLoadBackEqualInContent()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ResultCodeGroup.GenerateResultCodeGroupsIfNeeded(dir);

            var expected = ExampleData.GenerateSampleResultCodeGroup();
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
            return g.ResultCodes == null ? "" : string.Join("|", g.ResultCodes.Select(c =>
                string.Format("{0};{1};{2};{3}", c.IndexResultCode, c.Description, c.FailCode, c.UsePercentage)));
        }
    }
}
