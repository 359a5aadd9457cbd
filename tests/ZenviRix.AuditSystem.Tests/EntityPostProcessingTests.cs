using ZenviRix.AuditSystem.Services;
using ZenviRix.EntityRecognition.Core;

namespace ZenviRix.AuditSystem.Tests;

public class EntityPostProcessingTests
{
    [Fact]
    public void Placeholder() { }
}
