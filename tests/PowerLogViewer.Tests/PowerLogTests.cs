/*
 * Checks that boot type code 1 maps to fast startup.
 */
using PowerLogViewer.Models;

namespace PowerLogViewer.Tests;

public class ModelTests
{
    [Fact]
    public void Boot_type_code_maps_to_mode()
    {
        Assert.Equal(BootMode.FastStartup, 1.ToBootMode());
    }
}
