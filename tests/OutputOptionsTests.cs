using SnipQueue.Services;
using Xunit;

namespace SnipQueue.Tests;

public class OutputOptionsTests
{
    [Fact]
    public void Smoke() => Assert.Equal("SnipQueue_0001", new OutputOptions().BaseFilename(1, DateTime.Today));
}
