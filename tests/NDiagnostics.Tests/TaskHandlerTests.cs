using Xunit;

namespace TaldaLio.NDiagnostics.Tests
{
	public class TaskHandlerTests
	{
		[Fact]
		public void LoadsTheBuiltInDefaultConfiguration()
		{
			TaskHandler handler = new TaskHandler();
			handler.Load();

			Assert.Equal(".NET Diagnostics Report", handler.Title);
			TaskGroup group = Assert.Single(handler.TaskGroups);
			Assert.Equal("Computer Settings", group.Name);
			Assert.IsType<NETFXTask>(Assert.Single(group.Tasks));
		}
	}
}
