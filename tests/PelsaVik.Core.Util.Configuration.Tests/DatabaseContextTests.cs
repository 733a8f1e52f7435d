using System.Linq;
using Xunit;

namespace PelsaVik.Core.Util.Configuration.Tests
{
    public class DatabaseContextTests
    {
        [Fact]
        public void GetConfigurationList_ReadsSqlClientContextsWithTheirProperties()
        {
            using (Deployment deployment = new Deployment())
            {
                var contexts = deployment.Configurator.GetConfigurationList();

                Assert.Equal(new[] { "Production", "Test" }, contexts.Select(c => c.DatabaseContext));
                Assert.Equal("Production;sql1;Prod;3;True;sql2;True;Live data", contexts[0].ToString());
                Assert.Equal("Test;sql1;Test;0;False;;False;", contexts[1].ToString());
            }
        }
    }
}
