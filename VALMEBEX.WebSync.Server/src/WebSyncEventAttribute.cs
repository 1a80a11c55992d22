/*
 * Attribute linking a method to EventType flags, with an optional filter, its kind, an execution
 * mode and an order. Each shorter constructor chains to the five-argument one and supplies
 * defaults for the arguments it omits.
 */
namespace VALMEBEX.WebSync.Server {

    using System;

    /// <summary>
    /// AllowMultiple lets one method carry several of these attributes, each with its own event
    /// type and filter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class WebSyncEventAttribute : Attribute {

        #region Constructors

        /// <summary>
        /// With no filter, Filter is null and FilterType is None.
        /// </summary>
        public WebSyncEventAttribute(EventType eventType)
            : this(eventType, null, FilterType.None) {
        }

        /// <summary>
        /// A filter string passed without a type is taken as a Template filter.
        /// </summary>
        public WebSyncEventAttribute(EventType eventType, String filter)
            : this(eventType, filter, FilterType.Template) {
        }

        public WebSyncEventAttribute(EventType eventType, String filter, FilterType filterType)
            : this(eventType, filter, filterType, Execution.Normal) {
        }

        /// <summary>
        /// Order defaults to 0 here; the three-argument path also sets Execution to Normal.
        /// </summary>
        public WebSyncEventAttribute(EventType eventType, String filter, FilterType filterType, Execution execution)
            : this(eventType, filter, filterType, execution, 0) {
        }

        public WebSyncEventAttribute(EventType eventType, String filter, FilterType filterType, Execution execution, Int32 order) {
            this.EventType = eventType;
            this.Filter = filter;
            this.FilterType = filterType;
            this.Execution = execution;
            this.Order = order;
        }

        #endregion

        #region Public Properties

        public EventType EventType {
            get;
            set;
        }

        public String Filter {
            get;
            set;
        }

        public FilterType FilterType {
            get;
            set;
        }

        public Execution Execution {
            get;
            set;
        }

        public Int32 Order {
            get;
            set;
        }
        #endregion

    }
}
