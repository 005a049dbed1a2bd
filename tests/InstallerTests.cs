using System;
using ClassLibrary1;
using Xunit;

namespace Tests
{
    public class InstallerTests
    {
        [Fact]
        public void UninstallWithoutSavedStateIsRefused()
        {
            ApplicationException e = Assert.Throws<ApplicationException>(() => new MyInstaller().Uninstall(null));
            Assert.Equal("未能卸载！", e.Message);
        }
    }
}
