using BrameNex.Helper;
using Xunit;

namespace BrameNex.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public async Task Store_is_created_under_the_test_home()
        {
            await new CreateDbTables().EnsureInitializedAsync();
            Assert.StartsWith(TestHome.Root, CreateDbTables.DbPath);
            Assert.True(File.Exists(CreateDbTables.DbPath));
        }
    }
}
