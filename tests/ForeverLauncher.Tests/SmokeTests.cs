using Xunit;
namespace ForeverLauncher.Tests {
    public class SmokeTests { [Fact] public void Builds() { Assert.NotNull(typeof(ForeverLauncher.Program)); } }
}
