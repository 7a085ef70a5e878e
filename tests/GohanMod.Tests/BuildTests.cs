using Xunit;

namespace GohanMod.Tests
{
    public class BuildTests
    {
    }
}
