using System;
using System.Collections.Generic;
using Quicker.PluginSdk.Expressions;
using Quicker.PluginSdk.Host;
using Quicker.Public.Interfaces;
using Xunit;

namespace TalbeTor.Tests
{
    public class HostTests
    {
        [Fact]
        public void T1_VersionBoundsAreInclusive()
        {
            // Touching a host type loads the stand-in host assembly (version 1.5.0.0).
            Assert.NotNull(typeof(IActionContext).Assembly);
            Assert.Equal(new Version(1, 5, 0, 0), QuickerHost.Version);
            QuickerHost.EnsureVersion("1.5", "1.5");
            QuickerHost.EnsureVersion("1.0");
            Assert.Throws<InvalidOperationException>(() => QuickerHost.EnsureVersion("1.0", "1.4.9"));
            Assert.Throws<InvalidOperationException>(() => QuickerHost.EnsureVersion("1.6"));
        }

        [Fact]
        public void T14_Expressions()
        {
            var vars = new Dictionary<string, object> { ["a"] = 2, ["name"] = "Ann" };
            Assert.Equal(3, StandaloneExpression.Execute("$={a} + 1", vars));
            Assert.Equal("Hi Ann", StandaloneExpression.Execute("$$Hi {name}", vars));
            Assert.Equal("plain", StandaloneExpression.Execute("plain", vars));
        }
    }
}
