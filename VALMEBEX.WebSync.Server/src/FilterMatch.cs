namespace VALMEBEX.WebSync.Server {
	using System.Collections.Specialized;
	using VALMEBEX.Server;

	/// <summary>
	/// Provides access to the filter event.
	/// </summary>
	public class FilterMatch : ParameterArgs {

		/// <summary>
		/// Gets the value from the filter match.
		/// </summary>
		/// <value>
		/// The value matched.
		/// </value>
		public string Value { get; internal set; }
		/// <summary>
		/// Gets the parameters for the filter.
		/// </summary>
		/// <value>
		/// The parameters from the filter.
		/// </value>
		public override NameValueCollection Parameters { get; set; }

	}

}
