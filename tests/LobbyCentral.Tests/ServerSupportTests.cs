/*
 * Tests the configuration defaults and limits, provider loading by type name and the node-based
 * FunnelQueue. SettingsProvider records the settings it was built with, so the tests can see which
 * constructor the loader used. The constructor starts the shared test site before each test.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Reflection;
using VALMEBEX.Server;
using VALMEBEX.WebSync.Server;
using VALMEBEX.WebSync.Server.Configuration;
using VALMEBEX.WebSync.Server.Utilities;
using Xunit;

namespace LobbyCentral.Tests
{
    /// <summary>
    /// A provider that records the settings it was built with.
    /// </summary>
    public class SettingsProvider : InProcProvider
    {
        public SettingsProvider() { }
        /// <summary>
        /// Settings is set only by this constructor, so a non-null value shows the loader chose it.
        /// </summary>
        public SettingsProvider(NameValueCollection settings) { Settings = settings; }
        public NameValueCollection Settings { get; private set; }
    }

    /// <summary>
    /// The configuration, provider loading and queue that the server rests on.
    /// </summary>
    public class ServerSupportTests
    {
        public ServerSupportTests()
        {
            Site.Start();
        }

        [Fact]
        public void ConfigurationHasItsDefaultsAndValidatesItsValues()
        {
            var server = new ServerConfig();
            Assert.Equal("VALMEBEX.WebSync.Server.InProcProvider", server.ProviderType);
            Assert.Equal(25000, server.Timeout);
            Assert.Equal(0, server.ReconnectInterval);
            Assert.False(server.AllowPublishers);
            Assert.False(server.IsSelfHosted);
            Assert.Equal(TargetedScan.On_and_AutoOff, server.GetTargetedScan());
            Assert.Empty(server.ProviderSettings.ToCollection());
            // A timeout of 1000 and a reconnect interval of 6000 are both out of range and throw
            // at assignment.
            Assert.Throws<ConfigurationErrorsException>(() => server.Timeout = 1000);
            Assert.Throws<ConfigurationErrorsException>(() => server.ReconnectInterval = 6000);
            // The lowercase text "on" maps to TargetedScan.On.
            server.TargetedScan = "on";
            Assert.Equal(TargetedScan.On, server.GetTargetedScan());
        }

        [Fact]
        public void AProviderIsLoadedByTypeNameWithItsSettingsConstructor()
        {
            Assembly assembly;
            // The type is found by its full name alone, and the assembly that holds it is returned
            // as well.
            var type = Manager.LoadType("LobbyCentral.Tests.SettingsProvider", out assembly);
            Assert.Equal(typeof(SettingsProvider).Assembly, assembly);
            var provider = (SettingsProvider)RequestHandler.LoadProvider(type);
            try
            {
                Assert.NotNull(provider.Settings);
                // Loading also starts the idle thread, which ShutdownInternal in finally stops
                // again.
                Assert.NotNull(provider.IdleThread);
            }
            finally
            {
                provider.ShutdownInternal();
            }
            // An unknown name gives a null type and a null assembly.
            Assert.Null(Manager.LoadType("LobbyCentral.Tests.NoSuchProvider", out assembly));
            Assert.Null(assembly);
        }

        [Fact]
        public void TheFunnelQueueKeepsOrderAndRemovesAnyNode()
        {
            var queue = new FunnelQueue<int>();
            for (int i = 1; i <= 4; i++)
                queue.Add(i);
            var second = queue.First.Next;
            // Remove takes a node and its predecessor. Removing 2 leaves 1, 3, 4, and removing the
            // head with a null predecessor then leaves 3, 4.
            queue.Remove(second, queue.First);
            queue.Remove(queue.First, null);
            var last = queue.First.Next;
            // Removing the last node leaves 3. Adding 5 afterwards checks that the tail moved
            // back, giving 3, 5 with a length of 2.
            queue.Remove(last, queue.First);
            queue.Add(5);
            Assert.Equal(2, queue.Length);
            Assert.Equal(3, queue.First.Value);
            Assert.Equal(5, queue.First.Next.Value);
            Assert.Null(queue.First.Next.Next);
        }
    }
}
