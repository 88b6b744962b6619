using Fiddler.QuickExec.Contracts;

namespace Fiddler.Tests;

public class CliTests
{
    [Fact]
    public void UnhandledDefaultsToUnknownCommand()
    {
        var result = QuickExecCommandResult.Unhandled();
        Assert.False(result.Handled || result.Success);
        Assert.Equal(QuickExecErrorCodes.UnknownCommand, result.ErrorCode);
        Assert.Equal("No built-in command or active script handled this command.", result.Message);
    }
}
