using CalteFen;
using Xunit;

namespace CalteFen.Tests;

public class PdfWorkspaceTests
{
    [Fact]
    public void Placeholder() => Assert.Equal("3", new PageState(0, 0, "a.pdf", 3, 1, 1).DisplayNumber);
}
