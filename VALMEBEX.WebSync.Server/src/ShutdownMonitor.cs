namespace VALMEBEX.WebSync.Server {
	using System;
	using System.Web.Hosting;
	using VALMEBEX.Server;
	using VALMEBEX.Server.Logger;
	using VALMEBEX.WebSync.Server.Configuration;

	#region Delegates

	/// <summary>
	/// Raised once, before the monitor unregisters from IIS.
	/// </summary>
	internal delegate void ShutdownMonitorShutdown();

	#endregion

	/// <summary>
	/// Encapsulates methods used to register the system with the platform.
	/// </summary>
	/// <seealso cref="System.Web.Hosting.IRegisteredObject" />
	internal class ShutdownMonitor : IRegisteredObject {

		#region Events

		public event ShutdownMonitorShutdown OnShutdown;

		#endregion

		/// <summary>
		/// This is read once per instance from the current config; when self-hosted, the monitor
		/// neither registers nor raises shutdown.
		/// </summary>
		private Boolean IsSelfHosted = BaseConfig<Config, ServerConfig>.Current.Server.IsSelfHosted;

		/// <summary>
		/// Initializes a new instance of the <see cref="ShutdownMonitor"/> class.
		/// </summary>
		public ShutdownMonitor() {
			if(!IsSelfHosted) {
				Log.Info("Registering application with IIS.");
				try {
					// A failed registration is logged and not rethrown, so the monitor still
					// builds but will get no stop notice from IIS.
					HostingEnvironment.RegisterObject(this);
				} catch(Exception e) {
					Log.Error("Could not register application with IIS.", e);
				}
			}
		}

		/// <summary>
		/// Stops the specified immediate.
		/// </summary>
		/// <param name="immediate">if set to true stop as quickly as possible.</param>
		public void Stop(Boolean immediate) {
			// IIS may call Stop more than once, first with immediate false and then true, so
			// OnShutdown can run twice.
			if(!IsSelfHosted) {
				if(OnShutdown != null) {
					OnShutdown();
				}
				Log.Info("Unregistering application with IIS.");
				try {
					// Unregistering tells IIS that this object has finished shutting down.
					HostingEnvironment.UnregisterObject(this);
				} catch(Exception e) {
					Log.Error("Could not unregister application with IIS.", e);
				}
			}
		}

	}

}
