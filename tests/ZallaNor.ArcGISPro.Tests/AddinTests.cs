using ArcGIS.Desktop.Framework;
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro.Tests;

public sealed class AddinTests
{
    [Fact]
    public void TheHostLoadsTheModuleFromConfigDamlWhichStartsAndStopsTheBridge()
    {
        var assembly = typeof(AddinRuntime).Assembly;
        var daml = Path.Combine(Path.GetDirectoryName(assembly.Location)!, "Config.daml");

        Assert.Equal(new[] { "ZallaNor_Module" }, FrameworkApplication.LoadAddIn(daml, assembly));
        try
        {
            Assert.True(AddinRuntime.Current.IsListening);
            Assert.Equal(AddinRuntime.Current.Token, File.ReadAllText(Path.Combine(AddinRuntime.Current.DataDirectory, "bridge-token.txt")));
        }
        finally
        {
            FrameworkApplication.Close();
        }
        Assert.False(AddinRuntime.Current.IsListening);
    }
}
